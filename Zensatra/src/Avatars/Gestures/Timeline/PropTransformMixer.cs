/*
 * Timeline mixer that drives a prop's local position and rotation by blending fixed-transform,
 * parent-constraint and aim-constraint clip inputs. On its first frame it reads the bound
 * AvatarGestureProp, picks the leader or follower avatar from the prop's director and caches the
 * prop's starting local pose. Each frame the weighted inputs are summed, and any weight left over
 * is filled with the cached pose. When the playable is destroyed, the cached pose is put back.
 */
using System;
using Zensatra.Protocol.Proto;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Avatars.Gestures.Timeline
{
  [Serializable]
  public class PropTransformMixer : PlayableBehaviour
  {
    /// <summary>
    /// Set after the first Initialize even if no prop was bound, so binding is not retried on later
    /// frames.
    /// </summary>
    private bool firstFrameProcessed;
    Vector3 cachedLocalPosition = Vector3.zero;
    Quaternion cachedLocalRotation = Quaternion.identity;

    private Avatar constrainToAvatar;
    private Transform transform;
    private GestureAvatarType type;

    private void Initialize(object playerData)
    {
      var director = playerData as AvatarGestureProp;
      if (director)
      {
        var transformPairDirector = director.Director;
        transform = director.transform;
        type = director.ConstrainToAvatarType;
        // Type value 0 selects the director's Leader and any other value selects the Follower; the
        // null-conditional leaves the avatar null when the prop has no director.
        constrainToAvatar = type == 0 ? transformPairDirector?.Leader : transformPairDirector?.Follower;
      }

      // The starting pose is the fallback for unused weight and what OnPlayableDestroy restores.
      if (transform != null)
      {
        cachedLocalPosition = transform.localPosition;
        cachedLocalRotation = transform.localRotation;
      }

      firstFrameProcessed = true;
    }

    /// <summary>
    /// Puts the prop back where it started once the graph is torn down, if a transform was ever
    /// bound.
    /// </summary>
    public override void OnPlayableDestroy(Playable playable)
    {
      if (transform != null)
      {
        transform.localPosition = cachedLocalPosition;
        transform.localRotation = cachedLocalRotation;
      }
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
      if (!firstFrameProcessed)
        Initialize(playerData);

      // No bound prop means nothing to drive this frame.
      if (transform == null)
      {
        return;
      }

      var inputCount = playable.GetInputCount();
      var summedWeight = 0.0f;
      var mixedPosition = Vector3.zero;
      var mixedRotation = Quaternion.identity;

      for (var i = 0; i < inputCount; i++)
      {
        var inputWeight = playable.GetInputWeight(i);
        var inputType = playable.GetInput(i).GetPlayableType();
        if (inputType == typeof(TransformPlayableBehaviour))
        {
          var transformPlayable = (ScriptPlayable<TransformPlayableBehaviour>) playable.GetInput(i);
          var transformInput = transformPlayable.GetBehaviour();
          var time = transformPlayable.GetTime() / transformPlayable.GetDuration();
          var position = transformInput.Position;
          // The rotation is scaled by weight as an angle about its own axis, so 90 degrees about Y
          // at weight 0.5 adds 45 degrees; each contribution is premultiplied onto the running
          // rotation.
          transformInput.Rotation.ToAngleAxis(out var angle, out var axis);
          mixedPosition += position * inputWeight;
          mixedRotation = Quaternion.AngleAxis(inputWeight * angle, axis) * mixedRotation;
          summedWeight += inputWeight;
        }
        else if (inputType == typeof(ParentConstraintPlayableBehaviour))
        {
          var parentConstraintPlayable = (ScriptPlayable<ParentConstraintPlayableBehaviour>) playable.GetInput(i);
          var constraintInput = parentConstraintPlayable.GetBehaviour();
          // Constraint inputs without an avatar or body part add no weight, so their share falls
          // to the cached pose.
          if (constrainToAvatar == null)
          {
            continue;
          }

          var bodyPart = constrainToAvatar.TryGetBodyPart(constraintInput.TargetBodyPart);
          if (bodyPart == null)
          {
            continue;
          }

          var target = bodyPart.transform;
          var time = parentConstraintPlayable.GetTime() / parentConstraintPlayable.GetDuration();
          // The offset is in the target's local space; converting to world and then into the prop
          // parent's space is needed because the mixer writes localPosition, and without a parent
          // world and local coincide.
          var position = target.TransformPoint(constraintInput.PositionOffset);
          var localPosition = transform.parent
            ? transform.parent.InverseTransformPoint(position)
            : position;
          // RotationOffset is Euler degrees applied in the target's frame, then made relative to
          // the parent's rotation.
          var worldRotation = target.rotation * Quaternion.Euler(constraintInput.RotationOffset);
          var localRotation = transform.parent
            ? Quaternion.Inverse(transform.parent.rotation) * worldRotation
            : worldRotation;
          mixedPosition += localPosition * inputWeight;
          // Lerp from identity by the weight scales the constraint rotation before it is composed
          // in.
          mixedRotation = Quaternion.Lerp(Quaternion.identity, localRotation, inputWeight) * mixedRotation;
          summedWeight += inputWeight;
        }
        else if (inputType == typeof(AimConstraintPlayableBehaviour))
        {
          var aimConstraintPlayable = (ScriptPlayable<AimConstraintPlayableBehaviour>) playable.GetInput(i);
          var constraintInput = aimConstraintPlayable.GetBehaviour();
          if (constrainToAvatar == null)
          {
            continue;
          }

          var bodyPart = constrainToAvatar.TryGetBodyPart(constraintInput.TargetBodyPart);
          if (bodyPart == null)
          {
            continue;
          }

          var target = bodyPart.transform;
          var time = aimConstraintPlayable.GetTime() / aimConstraintPlayable.GetDuration();
          // Aims from the prop's local position, which still holds last frame's mixed value,
          // toward the target expressed in parent space, using the default up vector.
          var localRotation = Quaternion.LookRotation(
            Vector3.Normalize(
              (transform.parent
                ? transform.parent.InverseTransformPoint(target.position)
                : target.position) - transform.localPosition));
          // The position share keeps the prop where it is, so an aim input rotates without moving
          // it.
          mixedPosition += transform.localPosition * inputWeight;
          mixedRotation = Quaternion.Lerp(Quaternion.identity, localRotation, inputWeight) * mixedRotation;
          summedWeight += inputWeight;
        }
      }

      // Example: one transform input at weight 0.25 leaves 0.75, so three quarters of the cached
      // position and a 0.75 lerp of the cached rotation fill the rest.
      var restWeight = 1.0f - summedWeight;
      mixedPosition += cachedLocalPosition * restWeight;
      mixedRotation = Quaternion.Lerp(Quaternion.identity, cachedLocalRotation, restWeight) * mixedRotation;
      transform.localPosition = mixedPosition;
      transform.localRotation = mixedRotation;
    }
  }
}

/*
 * Keeps networked transforms in sync with a session server. A transform is registered, sent as a
 * Request, and becomes ready when the matching Response arrives; from then on it sits in one of
 * two sets by authority. Transforms this client has authority over are polled every SendInterval,
 * and a changed local pose is sent as an Update. The others take targets from incoming Updates and
 * are eased toward them each frame by a Burst job. Initialize rebuilds per-scene state before each
 * scene load, and code that changes the job's data completes the pending job handle first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zensatra.Collections;
using Zensatra.Managers;
using Zensatra.Network.Handlers;
using Zensatra.Protocol;
using Message = Zensatra.Protocol.Message;
using Zensatra.Protocol.Proto;
using Zensatra.Utils;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;
using Proto = Zensatra.Protocol.Proto;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace Zensatra.Network.Managers {
	[InstantiateOnStart]
	public class NetworkTransformManager : ZensatraManager<NetworkTransformManager> {
		/// <summary>
		/// Runs on worker threads, one call per entry of transformsWithNoAuthority; index i reads
		/// target i, so the two containers must stay in the same order.
		/// </summary>
		[BurstCompile(CompileSynchronously = true)]
		private struct TransformUpdateJob : IJobParallelForTransform {
			[ReadOnly]
			public NativeStream<TransformCacheUnauthorized> Targets;
			public float MovementLerpSpeed;
			public float RotationLerpSpeed;
			public float DeltaTime;

			public void Execute(int index, TransformAccess access) {
				var target=Targets[index];
				// Moves a fraction of the remaining gap each frame: DeltaTime 0.016 times speed 15
				// gives 0.24, so a 1 m gap shrinks to 0.76 m; a product of 1 or more snaps to the
				// target because Lerp clamps t.
				access.localPosition=Vector3.Lerp(access.localPosition,target.LocalPosition,DeltaTime*MovementLerpSpeed);
				access.localRotation=Quaternion.Lerp(access.localRotation,target.LocalRotation,DeltaTime*RotationLerpSpeed);
				// Scale reuses the movement speed.
				access.localScale=Vector3.Lerp(access.localScale,target.LocalScale,DeltaTime*MovementLerpSpeed);
			}
		}

		/// <summary>
		/// Raised with the instance id when its lock turns on, whether from a local call, a
		/// received Lock message or a Response that arrives locked.
		/// </summary>
		public static event Action<uint> TransformLocked;
		public static event Action<uint> TransformUnlocked;

		/// <summary>
		/// Lock state per instance id, present from its Response until unregistration; lock calls
		/// for ids not present do nothing.
		/// </summary>
		private readonly Dictionary<uint,bool> lockedTransforms=new Dictionary<uint,bool>();
		
		public float SendInterval=0.1f;
		public float MovementLerpSpeed=15;
		public float RotationLerpSpeed=15;
		
		protected override void Awake() {
			base.Awake();
			
			// waitingForParent is replaced here rather than in Initialize, so a scene load does
			// not reset it.
			ZensatraManager<SessionClient>.Instance.OnReady(() => {
				lockedTransforms.Clear();
				waitingForParent=new Dictionary<uint,List<Action<Transform>>>();

				ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Transform>(Message.Transform.Response,TransformResponse);
				ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Transform>(Message.Transform.Update,TransformUpdate);
				ZensatraManager<SessionClient>.Instance.ListenReliable<Proto.Transform>(Message.Transform.SetParent,SetParent);
				ZensatraManager<SessionClient>.Instance.ListenReliable<LockTransform>(Message.Transform.Lock,HandleLockMessage);
				ZensatraManager<SessionClient>.Instance.ListenReliable<UnlockTransform>(Message.Transform.Unlock,HandleUnlockMessage);
			},true);
			
			// Initialize runs before each scene load, so the per-scene collections stay null until
			// the first load and the static registration methods return early until then.
			Handlers.LocalScene.BeforeSceneLoaded+=Initialize;
		}

		/// <summary>
		/// Child callbacks keyed by the id of a parent whose Response has not arrived; each
		/// reparents its child and reapplies the child's pose.
		/// </summary>
		private Dictionary<uint,List<Action<Transform>>> waitingForParent;
		/// <summary>
		/// Last pose sent for each transform with authority, compared against the live transform to
		/// detect changes.
		/// </summary>
		private List<TransformCacheAuthorized> transformsWithAuthority;
		/// <summary>
		/// Target pose for each entry of transformsWithNoAuthority at the same index; every add and
		/// swap-back removal is done on both.
		/// </summary>
		private NativeStream<TransformCacheUnauthorized> unauthorizedTargets;
		private TransformAccessArray transformsWithNoAuthority;
		/// <summary>
		/// Transforms whose Request was sent but whose Response has not come yet.
		/// </summary>
		private Dictionary<uint,Transform> requestedTransforms;
		private Dictionary<uint,Transform> readyTransforms;
		/// <summary>
		/// Handle of the last scheduled job; each new job depends on it, and Complete is called
		/// before the job's containers or transforms are touched.
		/// </summary>
		private JobHandle transformJobHandle;

		private void TransformResponse(Proto.Transform response) {
			// Responses for other clients, or for ids not requested here, are ignored.
			if(response?.ClientId==ZensatraManager<SessionClient>.Instance.ClientId && requestedTransforms.TryGetValue(response.InstanceId,out var transform)) { // We have requested a transform with this ID
				Transform parent=null;
				if(response.ParentId!=0) { // The new transform has a parent
					// A ready parent is preferred, then a requested one, so a child can attach to
					// a parent that exists locally before the parent's Response.
					if(!readyTransforms.TryGetValue(response.ParentId,out parent)) // The parent transform was not yet initialized
						requestedTransforms.TryGetValue(response.ParentId,out parent); // Parent of new transform is not ready, but got requested, so take it instead
					// Only a parent unknown here defers the child: its callback is stored under
					// the parent id and runs when that parent's Response arrives.
					if(!parent) { // The parent of the new transform has not yet been requested, parent on arrival and apply transform
						void UpdateParentAction(Transform p) {
							transform.SetParent(p);
							transform.localPosition=response.Position.ToVector3();
							transform.localRotation=response.Rotation.ToQuaternion();
							transform.localScale=response.Scale.ToVector3();
						}
						
						Debug.Log($"NetworkTransformManager::Awake: Receiving parented object before parent, InstanceId {response.InstanceId}, parent InstanceId {response.ParentId}");

						if(!waitingForParent.TryGetValue(response.ParentId,out var t))
							waitingForParent.Add(response.ParentId,new List<Action<Transform>>{UpdateParentAction});
						else t.Add(UpdateParentAction);
					}
				}

				// This instance may itself be a parent others wait on; each stored callback now
				// attaches its child here.
				if(waitingForParent.TryGetValue(response.InstanceId,out var waitingTransforms)) {
					Debug.Log($"NetworkTransformManager::Awake: Received parent with child objects already existing, updating their position, InstanceId {response.InstanceId}");
					waitingTransforms.ForEach(a=>a?.Invoke(transform));
					waitingForParent.Remove(response.InstanceId);
				}

				requestedTransforms.Remove(response.InstanceId);
				readyTransforms.Add(response.InstanceId,transform);
				
				// With no resolved parent the current parent is kept, so a deferred child stays
				// put until its callback runs.
				transform.SetParent(parent ?? transform.parent);
				transform.localPosition=response.Position.ToVector3();
				transform.localRotation=response.Rotation.ToQuaternion();
				transform.localScale=response.Scale.ToVector3();

				var networkIdentity=transform.GetComponent<NetworkIdentity>();
				if(networkIdentity.HasAuthority)
					transformsWithAuthority.Add(GetTransformCache(transform.transform,networkIdentity.InstanceId));
				else {
					// The job reads unauthorizedTargets and writes the transforms, so it must
					// finish before either container grows.
					transformJobHandle.Complete();
					// The first target is the pose just applied, so the transform holds still
					// until an Update arrives.
					unauthorizedTargets.Add(new TransformCacheUnauthorized {LocalPosition=transform.localPosition,LocalRotation=transform.localRotation,LocalScale=transform.localScale});
					transformsWithNoAuthority.Add(transform);
				}

				networkIdentity.AuthorityChanged+=OnAuthorityChanged;

				lockedTransforms.Add(response.InstanceId,response.Lock);
				if(response.Lock)
					TransformLocked?.Invoke(response.InstanceId);
			}
		}

		private void Initialize() {
			// Coroutines stop and the job finishes before the containers are replaced, so neither
			// runs against disposed memory.
			StopAllCoroutines();
			transformJobHandle.Complete();
			
			transformsWithAuthority=new List<TransformCacheAuthorized>();
			
			if(unauthorizedTargets.IsCreated) // If a new scene gets reloaded, avoid duplicated instances
				unauthorizedTargets.Dispose();
			unauthorizedTargets=new NativeStream<TransformCacheUnauthorized>(1,Allocator.Persistent);
			
			if(transformsWithNoAuthority.isCreated) // If a new scene gets reloaded, avoid duplicated instances
				transformsWithNoAuthority.Dispose();
			// Capacity 1 and one desired job; the array grows as transforms are added.
			transformsWithNoAuthority=new TransformAccessArray(1,1);
			
			requestedTransforms=new Dictionary<uint,Transform>();
			readyTransforms=new Dictionary<uint,Transform>();
			
			StartCoroutine(UpdateTransformsWithAuthorityEnumerator());
			StartCoroutine(UpdateTransformsWithNoAuthorityEnumerator());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int IndexOfTransform(List<TransformCacheAuthorized> list,Transform transform) {
			for(var i=0;i<list.Count;i++)
				if(list[i].Transform==transform)
					return i;
			return -1;
		}
		
		/// <summary>
		/// Both native containers are created together in Initialize, so checking one decides
		/// disposal of both.
		/// </summary>
		private void OnDestroy() {
			transformJobHandle.Complete();
			if(unauthorizedTargets.IsCreated) {
				transformsWithNoAuthority.Dispose();
				unauthorizedTargets.Dispose();
			}
		}

		/// <summary>
		/// Moves a transform between the two sets when its authority flips, so it is either polled
		/// and sent or eased toward received targets.
		/// </summary>
		private void OnAuthorityChanged(NetworkIdentity identity,bool authority) {
			transformJobHandle.Complete();
			
			var transform=identity.transform;
			if(authority) {
				for(var i=0;i<transformsWithNoAuthority.length;i++)
					if(transformsWithNoAuthority[i]==transform) {
						transformsWithAuthority.Add(GetTransformCache(transform,identity.InstanceId));
						
						// Swap-back moves the last element into slot i; doing it on both
						// containers keeps target i paired with transform i.
						unauthorizedTargets.RemoveAtSwapBack(i);
						transformsWithNoAuthority.RemoveAtSwapBack(i);
						break;
					}
			} else {
				var index=IndexOfTransform(transformsWithAuthority,transform);

				transformsWithAuthority.RemoveAtSwapBack(index);
				// The target starts at the current pose so the transform does not jump before the
				// first Update.
				unauthorizedTargets.Add(new TransformCacheUnauthorized {LocalPosition=transform.localPosition,LocalRotation=transform.localRotation,LocalScale=transform.localScale});
				transformsWithNoAuthority.Add(transform);
			}
		}

		/// <summary>
		/// Replaces the target of a ready transform without authority, found by a linear scan; ids
		/// with authority or not ready are ignored, and the job eases toward the new target over
		/// the next frames.
		/// </summary>
		private void TransformUpdate(Proto.Transform update) {
			if(readyTransforms==null) // No instance yet
				return;
			
			transformJobHandle.Complete();
			
			if(readyTransforms.TryGetValue(update.InstanceId,out var transform))
				for(var i=0;i<unauthorizedTargets.Count;i++)
					if(transformsWithNoAuthority[i]==transform) {
						unauthorizedTargets[i]=new TransformCacheUnauthorized {LocalPosition=update.Position.ToVector3(),LocalRotation=update.Rotation.ToQuaternion(),LocalScale=update.Scale.ToVector3()};
						break;
					}
		}

		private void SetParent(Proto.Transform update) {
			if(readyTransforms==null) // No instance yet
				return;
			
			if(readyTransforms.TryGetValue(update.InstanceId,out var transform)) {
				readyTransforms.TryGetValue(update.ParentId,out var parent);
				// An unknown ParentId falls back to the NetworkTransform's SceneParent.
				transform.SetParent(parent??transform.GetComponent<Network.Handlers.NetworkTransform>().SceneParent);
			}
		}

		#region TransformInfoUpdate
		private struct TransformCacheAuthorized {
			public Vector3 LocalPosition;
			public Quaternion LocalRotation;
			public Vector3 LocalScale;
			public uint instanceId;
			public Transform Transform;
		}

		private struct TransformCacheUnauthorized {
			public Vector3 LocalPosition;
			public Quaternion LocalRotation;
			public Vector3 LocalScale;
		}
		#endregion

		private void HandleLockMessage(LockTransform @lock) => LockTransformInternal(@lock.InstanceId,false);
		private void HandleUnlockMessage(UnlockTransform unlock) => UnlockTransformInternal(unlock.InstanceId,false);
		
		/// <summary>
		/// Acts only on a recorded id whose state differs, so a repeated lock raises no second
		/// event; handlers of received messages pass false so the change is not sent back.
		/// </summary>
		private void LockTransformInternal(uint instanceId,bool sendNetworkMessage) {
			if(lockedTransforms.TryGetValue(instanceId,out var @lock) && !@lock) {
				lockedTransforms[instanceId]=true;
				
				TransformLocked?.Invoke(instanceId);
				if(sendNetworkMessage)
					ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.Lock,new LockTransform { InstanceId=instanceId });
			}
		}
		private void UnlockTransformInternal(uint instanceId,bool sendNetworkMessage) {
			if(lockedTransforms.TryGetValue(instanceId,out var @lock) && @lock) {
				lockedTransforms[instanceId]=false;
				
				TransformUnlocked?.Invoke(instanceId);
				if(sendNetworkMessage)
					ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.Unlock,new UnlockTransform { InstanceId=instanceId });
			}
		}
		
		/// <summary>
		/// Reparents locally at once, then, once the child's identity is ready, takes authority and
		/// sends the new parent followed by the child's pose.
		/// </summary>
		public void SetTransformParent(NetworkTransform child,NetworkTransform parent) {
			var childTransform=child.transform;
			// SetParent keeps the world pose here, so the child's local values change; the Update
			// below therefore reads the local pose after reparenting.
			childTransform.SetParent(parent?.transform);
			
			var childIdentity=child.GetComponent<NetworkIdentity>();
			var parentIdentity=parent?.GetComponent<NetworkIdentity>();
			childIdentity.WhenReady(() => {
				childIdentity.GetAuthority();
				var childIid=childIdentity.InstanceId;
				// A null parent is sent as ParentId 0.
				var parentIid=parentIdentity?.InstanceId??0;
				ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.SetParent,new Proto.Transform { InstanceId=childIid,ParentId=parentIid });
				
				var childActiveTransform=child.transform;
				ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.Update,new Proto.Transform {
					InstanceId=childIid,
					Position=childActiveTransform.localPosition.ToVector3(),
					Rotation=childActiveTransform.localRotation.ToVector4(),
					Scale=childActiveTransform.localScale.ToVector3()
				});
			});
		}

		/// <summary>
		/// Does nothing before the first Initialize; once the identity has an id, the transform
		/// joins requestedTransforms and its pose is sent, and TransformResponse finishes the
		/// setup.
		/// </summary>
		public static void RegisterNetworkTransform(NetworkTransform transform) {
			if(WeakInstance?.requestedTransforms==null)
				return;
			
			var identity=transform.GetComponent<NetworkIdentity>();
			identity.WhenReady(() => {
				var parentGameObject=transform.transform.parent?.GetComponent<NetworkIdentity>();
				// 0 when there is no parent or the parent has no NetworkIdentity.
				var parentId=(uint)(parentGameObject!=null?parentGameObject.InstanceId:0);
				Instance.requestedTransforms.Add(identity.InstanceId,transform.transform);
				ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.Request,new Proto.Transform {
					InstanceId=identity.InstanceId,
					ClientId=ZensatraManager<SessionClient>.Instance.ClientId,
					Position=transform.transform.localPosition.ToVector3(),
					Rotation=transform.transform.localRotation.ToVector4(),
					Scale=transform.transform.localScale.ToVector3(),
					ParentId=parentId
				});
			});
		}

		/// <summary>
		/// Removes the transform from whichever set holds it, from the id maps and lock table, and
		/// drops the authority subscription; the job completes first since the no-authority
		/// containers may shrink.
		/// </summary>
		public static void UnregisterNetworkTransform(NetworkTransform transform) {
			if(WeakInstance?.requestedTransforms==null)
				return;
			
			WeakInstance.transformJobHandle.Complete();
			
			var index=IndexOfTransform(WeakInstance.transformsWithAuthority,transform.transform);
			if(index!=-1)
				WeakInstance.transformsWithAuthority.RemoveAtSwapBack(index);
			else if(WeakInstance.transformsWithNoAuthority.isCreated)
				for(var i=0;i<WeakInstance.transformsWithNoAuthority.length;i++)
					if(WeakInstance.transformsWithNoAuthority[i]==transform.transform) {
						WeakInstance.transformsWithNoAuthority.RemoveAtSwapBack(i);
						WeakInstance.unauthorizedTargets.RemoveAtSwapBack(i);
						break;
					}
			
			var instanceId=transform.GetComponent<NetworkIdentity>().InstanceId;
			if(WeakInstance.readyTransforms.ContainsKey(instanceId))
				WeakInstance.readyTransforms.Remove(instanceId);
			else if(WeakInstance.requestedTransforms.ContainsKey(instanceId))
				WeakInstance.requestedTransforms.Remove(instanceId);
			WeakInstance.lockedTransforms.Remove(instanceId);
			
			transform.GetComponent<NetworkIdentity>().AuthorityChanged-=Instance.OnAuthorityChanged;
		}

		public static void LockTransform(uint instanceId,bool @lock) {
			if(HasInstance) {
				if(@lock)
					WeakInstance.LockTransformInternal(instanceId,true);
				else WeakInstance.UnlockTransformInternal(instanceId,true);
			} else Debug.LogError("NetworkTransformManager::LockTranform: Instance not found!");
		}
		
		public static void LockTransform(uint instanceId) {
			if(HasInstance)
				WeakInstance.LockTransformInternal(instanceId,true);
			else Debug.LogError("NetworkTransformManager::LockTranform: Instance not found!");
		}
		public static void UnlockTransform(uint instanceId) {
			if(HasInstance)
				WeakInstance.UnlockTransformInternal(instanceId,true);
			else Debug.LogError("NetworkTransformManager::UnlockTransform: Instance not found!");
		}
		/// <summary>
		/// False for unknown ids and when no instance exists.
		/// </summary>
		public static bool IsTransformLocked(uint instanceId) {
			if(HasInstance)
				return WeakInstance.lockedTransforms.TryGetValue(instanceId,out var @lock) && @lock;
			Debug.LogError("NetworkTransformManager::IsTransformLocked: Instance not found!");
			return false;
		}

		#region TransformCalculations
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static TransformCacheAuthorized GetTransformCache(Transform transform,uint id) => new TransformCacheAuthorized {
			LocalPosition=transform.localPosition,LocalRotation=transform.localRotation,LocalScale=transform.localScale,
			instanceId=id,Transform=transform
		};
	
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool AccessEquals(TransformCacheAuthorized a,TransformCacheAuthorized b) => a.LocalPosition==b.LocalPosition && a.LocalRotation==b.LocalRotation && a.LocalScale==b.LocalScale;

		/// <summary>
		/// Unity's == on Vector3 and Quaternion allows a small tolerance, so tiny drifts trigger no
		/// Update.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool AccessEquals(Transform a,TransformCacheAuthorized b) => a.localPosition==b.LocalPosition && a.localRotation==b.LocalRotation && a.localScale==b.LocalScale;
		#endregion
		
		#region Coroutine
		/// <summary>
		/// Schedules one job per frame, chained on the previous handle so jobs never overlap; it is
		/// completed by whichever method next calls Complete.
		/// </summary>
		private IEnumerator UpdateTransformsWithNoAuthorityEnumerator() {
			while(true) {
				transformJobHandle=new TransformUpdateJob {
					MovementLerpSpeed=MovementLerpSpeed,RotationLerpSpeed=RotationLerpSpeed,Targets=unauthorizedTargets,DeltaTime=Time.deltaTime
				}.Schedule(transformsWithNoAuthority,transformJobHandle);
				yield return null;
			}
		}
		
		/// <summary>
		/// On each pass, a transform that differs from its cache gets the cache refreshed and its
		/// new local pose sent reliably.
		/// </summary>
		private IEnumerator UpdateTransformsWithAuthorityEnumerator() {
			while(true) {
				for(var i=0;i<transformsWithAuthority.Count;i++) {
					var cachedTransform=transformsWithAuthority[i];

					if(!AccessEquals(cachedTransform.Transform,cachedTransform)) {
						transformsWithAuthority[i]=GetTransformCache(transformsWithAuthority[i].Transform,transformsWithAuthority[i].instanceId);
						ZensatraManager<SessionClient>.Instance.SendReliable(Message.Transform.Update,new Proto.Transform {
							InstanceId=cachedTransform.instanceId,
							Position=transformsWithAuthority[i].LocalPosition.ToVector3(),
							Rotation=transformsWithAuthority[i].LocalRotation.ToVector4(),
							Scale=transformsWithAuthority[i].LocalScale.ToVector3()
						});
					}
				}
				
				yield return new WaitForSeconds(SendInterval);
			}
		}
		#endregion
	}
}

/*
 * Presentation that is never shared with other clients. Every hook succeeds without doing
 * anything, starting yields a null state, and the presentation is reusable but not persistent.
 * Apart from the id and source data kept by BaseMediaPresentation, it holds no state of its own.
 */
using System;
using UnityEngine;
using Zensatra.Interfaces;
using Zensatra.Media.Objects;
using Zensatra.Managers;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Protocol.Proto.Presentation;

namespace Zensatra.Media.Presentation
{
    public class LocalOnlyPresentation : BaseMediaPresentation
    {
        public LocalOnlyPresentation(string id, Start.Types.Type type, uint sourceClientId, IMediaObject sourceMediaObject) :
            base(id, type, sourceClientId, sourceMediaObject)
        {
        }

        protected override bool IsPersistent()
        {
            return false;
        }

        protected override bool CanReuse()
        {
            return true;
        }

        protected override bool JoinPresentation(MediaObjectState state)
        {
            return true;
        }

        protected override bool StartPresentation(out MediaObjectState state)
        {
            state = null;
            return true;
        }

        protected override void UpdatePresentation(MediaObjectState state)
        {
        }

        protected override void StopPresentation()
        {
        }
    }
}

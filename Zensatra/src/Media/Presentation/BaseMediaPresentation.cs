/*
 * Adapts the IMediaPresentation interface to a small set of protected abstract hooks. Each
 * interface member is implemented explicitly and forwards to the matching hook or field, so
 * subclasses only supply behaviour and outside code reaches it only through the interface.
 * Subclasses raise PresentationUpdate through UpdatePresentationInternal, which always tags the
 * state with this presentation's id.
 */
using System;
using Zensatra.Interfaces;
using Zensatra.Protocol.Proto.MediaObject;
using Zensatra.Protocol.Proto.Presentation;

namespace Zensatra.Media.Presentation
{
    public abstract class BaseMediaPresentation : IMediaPresentation
    {
        protected string id { get; private set; }
        private Start.Types.Type type;
        protected uint sourceClientId { get; private set; }
        protected IMediaObject sourceMediaObject { get; private set; }

        /// <summary>
        /// Kept private behind an explicit event so only this class can invoke it. Raising it with
        /// no subscribers does nothing, because of the null-conditional call.
        /// </summary>
        private event Action<string, MediaObjectState> update;

        public BaseMediaPresentation(string id, Start.Types.Type type, uint sourceClientId, IMediaObject sourceMediaObject)
        {
            this.id = id;
            this.type = type;
            this.sourceClientId = sourceClientId;
            this.sourceMediaObject = sourceMediaObject;
        }

        protected abstract bool IsPersistent();
        protected abstract bool CanReuse();
        protected abstract bool JoinPresentation(MediaObjectState state);
        protected abstract bool StartPresentation(out MediaObjectState state);
        protected abstract void UpdatePresentation(MediaObjectState state);
        protected abstract void StopPresentation();

        protected void UpdatePresentationInternal(MediaObjectState state)
        {
            this.update?.Invoke(this.id, state);
        }

        event Action<string, MediaObjectState> IMediaPresentation.PresentationUpdate
        {
            add { update += value; }
            remove { update -= value; }
        }

        string IMediaPresentation.GetId()
        {
            return this.id;
        }

        uint IMediaPresentation.GetSourceClientId()
        {
            return this.sourceClientId;
        }

        /// <summary>
        /// Dereferences sourceMediaObject, so a presentation built with a null source object fails
        /// here.
        /// </summary>
        int IMediaPresentation.GetSourceMediaId()
        {
            return this.sourceMediaObject.GetId();
        }

        Start.Types.Type IMediaPresentation.GetPresentationType()
        {
            return this.type;
        }

        bool IMediaPresentation.IsPersistent()
        {
            return IsPersistent();
        }

        bool IMediaPresentation.CanReuse()
        {
            return CanReuse();
        }

        bool IMediaPresentation.JoinPresentation(MediaObjectState state)
        {
            return JoinPresentation(state);
        }

        /// <summary>
        /// Clears state first, then returns the hook's result and whatever state it produced. A
        /// hook that fails may still hand back a non-null state.
        /// </summary>
        bool IMediaPresentation.StartPresentation(out MediaObjectState state)
        {
            state = null;
            if (StartPresentation(out state))
                return true;

            return false;
        }

        void IMediaPresentation.UpdatePresentation(MediaObjectState state)
        {
            UpdatePresentation(state);
        }

        void IMediaPresentation.StopPresentation()
        {
            StopPresentation();
        }
    }
}

/*
 * Base MonoBehaviour for a media source that hands its texture and audio producers to consumers
 * and reports its lifecycle through IMediaObject. Subclasses assign the protected texture and
 * audio fields, then call Initialize, which runs InitializeInternal and raises the Initialize
 * event with the instance id. Consumers are kept in lazily created lists and get SetSource once
 * each. Teardown calls RemoveSource on every stored consumer, clears the lists, runs
 * DestroyInternal and then raises Destroy. Most interface members are explicit implementations
 * forwarding to private methods, so callers reach them only through IMediaObject.
 */
using UnityEngine;
using Zensatra.Interfaces;
using Zensatra.Managers;
using System.Collections.Generic;
using System;

namespace Zensatra.Media.Objects
{
    public abstract class BaseMediaObject : MonoBehaviour, IMediaObject
    {
        /// <summary>
        /// Whether this MediaObject is controlled by the local user or any other remote user. This default to false and is set internally
        /// by the MediaSystem (via the DispatchPresentations method).
        /// </summary>
        private bool isControlled = false;

        /// <summary>
        /// Unique WindowsReceiver id assigned by the Capture library
        /// </summary>
        protected uint receiverId;

        /// <summary>
        /// Stays null until a subclass assigns it; while null, AddTextureConsumer ignores new
        /// consumers instead of storing them.
        /// </summary>
        protected ITextureProducer texture;
        protected IAudioProducer audio;

        /// <summary>
        /// Created on the first successful add and never set back to null; Destroy walks each list
        /// and then clears it.
        /// </summary>
        protected List<ITextureConsumer> textureConsumers;
        protected List<IAudioConsumer> audioConsumers;

        /// <summary>
        /// Unity instance id of this component, used as the event payload, in ToString and as the
        /// GameObject name prefix.
        /// </summary>
        public int Id => GetInstanceID();

        public void SetControl(bool active)
        {
            isControlled = active;
        }

        protected abstract void SetInitParameters(object parameters);

        /// <summary>
        /// Explicit accessors route subscriptions to the private initialize field, so only this
        /// class can raise the event.
        /// </summary>
        event Action<int> IMediaObject.Initialize
        {
            add => initialize += value;
            remove => initialize -= value;
        }

        event Action<int> IMediaObject.Destroy
        {
            add => destroy += value;
            remove => destroy -= value;
        }

        private event Action<int> initialize;
        private event Action<int> destroy;
        
        void IMediaObject.SetInitParameters(object parameters)
        {
            SetInitParameters(parameters);
        }
        
        void IMediaObject.DestroyObject()
        {
            Destroy();
        }

        void IMediaObject.AddTextureConsumer(ITextureConsumer consumer)
        {
            AddTextureConsumer(consumer);
        }

        void IMediaObject.AddAudioConsumer(IAudioConsumer consumer)
        {
            AddAudioConsumer(consumer);
        }

        void IMediaObject.RemoveTextureConsumer(ITextureConsumer consumer)
        {
            RemoveTextureConsumer(consumer);
        }

        void IMediaObject.RemoveAudioConsumer(IAudioConsumer consumer)
        {
            RemoveAudioConsumer(consumer);
        }
        
        bool IMediaObject.IsControlled()
        {
            return isControlled;
        }

        int IMediaObject.GetId()
        {
            return Id;
        }
        
        public override string ToString()
        {
            return $"MediaObject {Id}";
        }

        void IMediaObject.SetName(string name)
        {
            SetName(name);
        }

        /// <summary>
        /// Consumers are detached before DestroyInternal, which in DesktopView destroys the
        /// GameObject, and destroy is raised last so listeners hear of the id after teardown.
        /// </summary>
        private void Destroy()
        {   
            if (textureConsumers != null)
            {
                foreach (var consumer in textureConsumers)
                {
                    consumer.RemoveSource();
                }
                textureConsumers.Clear();
            }

            if (audioConsumers != null)
            {
                foreach (var consumer in audioConsumers)
                {
                    consumer.RemoveSource();
                }
                audioConsumers.Clear();
            }

            DestroyInternal();
            destroy?.Invoke(Id);
        }

        private void SetName(string name)
        {
            // For example, Id -1234 and name "Screen" give the GameObject name "-1234: Screen".
            gameObject.name = $"{Id}: {name}";
        }

        private void AddTextureConsumer(ITextureConsumer consumer)
        {
            if (texture == null)
                return;

            if (textureConsumers == null)
                textureConsumers = new List<ITextureConsumer>();

            // Duplicate adds are ignored, so each registered consumer receives SetSource once; a
            // consumer added before texture is assigned is dropped, not queued, and must be added
            // again later.
            if (!textureConsumers.Contains(consumer))
            {
                textureConsumers.Add(consumer);
                consumer.SetSource(texture);
            }
        }

        private void AddAudioConsumer(IAudioConsumer consumer)
        {
            if (audio == null)
                return;

            if (audioConsumers == null)
                audioConsumers = new List<IAudioConsumer>();

            if (!audioConsumers.Contains(consumer))
            {
                audioConsumers.Add(consumer);
                consumer.SetSource(audio);
            }
        }

        private void RemoveTextureConsumer(ITextureConsumer consumer)
        {
            // RemoveSource is called only when the consumer was actually in the list; a null list
            // or an unknown consumer makes this a no-op.
            if (textureConsumers?.Remove(consumer) ?? false)
                consumer.RemoveSource();
        }

        private void RemoveAudioConsumer(IAudioConsumer consumer)
        {
            if (audioConsumers?.Remove(consumer) ?? false)
                consumer.RemoveSource();
        }

        /// <summary>
        /// Subclasses call this once their producers are assigned, so that subscribers receiving
        /// the id can add consumers successfully.
        /// </summary>
        protected void Initialize()
        {
            InitializeInternal();
            initialize?.Invoke(Id);
        }

        protected virtual void InitializeInternal() { }
        protected abstract void DestroyInternal();
        public abstract MediaObjectType GetMediaObjectType();
    }
}

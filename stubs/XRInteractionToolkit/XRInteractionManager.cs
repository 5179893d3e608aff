// Stand-in for the XR Interaction Toolkit (com.unity.xr.interaction.toolkit 3.x), core: the interaction manager that
// runs hover, select and grab each frame, its event args and events, and the interactor/interactable interfaces.
using System;
using System.Collections.Generic;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.XR.Interaction.Toolkit
{
    /// <summary>
    /// Runs a small interaction loop on the engine's frame. Interactors and interactables register
    /// with the manager, and each Update drops destroyed ones. It then lets each active interactor
    /// refresh its valid targets, moves its hover to the first of them and handles its select
    /// input, and finally lets each selected grab interactable follow. Hover and select pairs are
    /// kept on both sides, and each enter or exit that passes its checks fires the interactable's
    /// event.
    /// </summary>
    public static class XRInteractionUpdateOrder
    {
        public enum UpdatePhase { Fixed, Dynamic, Late, OnBeforeRender }
    }

    public struct InteractionLayerMask
    {
        public int value;
        public static implicit operator InteractionLayerMask(int value) => new InteractionLayerMask { value = value };
    }

    public class SelectEnterEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
        public IXRSelectInteractable interactableObject { get; set; }
        public XRInteractionManager manager { get; set; }
    }
    public class SelectExitEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
        public IXRSelectInteractable interactableObject { get; set; }
        public XRInteractionManager manager { get; set; }
        public bool isCanceled { get; set; }
    }
    public class HoverEnterEventArgs
    {
        public IXRHoverInteractor interactorObject { get; set; }
        public IXRHoverInteractable interactableObject { get; set; }
        public XRInteractionManager manager { get; set; }
    }
    public class HoverExitEventArgs
    {
        public IXRHoverInteractor interactorObject { get; set; }
        public IXRHoverInteractable interactableObject { get; set; }
        public XRInteractionManager manager { get; set; }
        public bool isCanceled { get; set; }
    }

    /// <summary>Runtime listener list (UnityEvent&lt;T&gt; in XRI); Invoke calls a snapshot, so listeners may unsubscribe.</summary>
    public abstract class InteractionEvent<T>
    {
        readonly List<Action<T>> m_Listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) { if (call != null) m_Listeners.Add(call); }
        public void RemoveListener(Action<T> call) { m_Listeners.Remove(call); }
        public void Invoke(T args) { foreach (var call in m_Listeners.ToArray()) call(args); }
    }
    public sealed class SelectEnterEvent : InteractionEvent<SelectEnterEventArgs> { }
    public sealed class SelectExitEvent : InteractionEvent<SelectExitEventArgs> { }
    public sealed class HoverEnterEvent : InteractionEvent<HoverEnterEventArgs> { }
    public sealed class HoverExitEvent : InteractionEvent<HoverExitEventArgs> { }

    /// <summary>
    /// Keeps the enabled interactors and interactables. Every frame (before the game's scripts) each active interactor
    /// finds its valid targets, hovers the first, selects on a fresh press of its select input and lets go on release;
    /// then every held XRGrabInteractable follows its interactor through its grab transformers.
    /// </summary>
    [DefaultExecutionOrder(-105)]
    public class XRInteractionManager : MonoBehaviour
    {
        readonly List<XRBaseInteractor> m_Interactors = new List<XRBaseInteractor>();
        readonly List<XRBaseInteractable> m_Interactables = new List<XRBaseInteractable>();

        /// <summary>The manager in the scene, or a new one on a new GameObject when there is none.</summary>
        internal static XRInteractionManager FindOrCreate()
        {
            var manager = FindAnyObjectByType<XRInteractionManager>();
            return manager != null ? manager : new GameObject("XR Interaction Manager").AddComponent<XRInteractionManager>();
        }

        public void RegisterInteractor(IXRInteractor interactor)
        {
            // Only XRBaseInteractor instances are kept here, and any other IXRInteractor is
            // dropped without notice, while the toolkit's manager registers any interactor.
            if (interactor is XRBaseInteractor i && !m_Interactors.Contains(i)) m_Interactors.Add(i);
        }
        public void UnregisterInteractor(IXRInteractor interactor) { if (interactor is XRBaseInteractor i) m_Interactors.Remove(i); }
        public void RegisterInteractable(IXRInteractable interactable)
        {
            if (interactable is XRBaseInteractable i && !m_Interactables.Contains(i)) m_Interactables.Add(i);
        }
        public void UnregisterInteractable(IXRInteractable interactable) { if (interactable is XRBaseInteractable i) m_Interactables.Remove(i); }

        protected virtual void Update()
        {
            m_Interactors.RemoveAll(i => i == null);
            m_Interactables.RemoveAll(i => i == null);
            foreach (var interactor in m_Interactors.ToArray())
            {
                if (interactor == null || !interactor.isActiveAndEnabled) continue;
                interactor.UpdateValidTargets(m_Interactables);
                UpdateHover(interactor);
                interactor.ProcessSelectInput(this);
            }
            // Grab interactables get only the Dynamic phase here, once per frame, while the
            // toolkit's manager processes interactables in each of its update phases.
            foreach (var interactable in m_Interactables.ToArray())
                if (interactable is XRGrabInteractable grab && grab != null && grab.isActiveAndEnabled && grab.isSelected)
                    grab.ProcessInteractable(XRInteractionUpdateOrder.UpdatePhase.Dynamic);
        }

        void UpdateHover(XRBaseInteractor interactor)
        {
            XRBaseInteractable want = null;
            var targets = interactor.validTargets;
            // Only the first valid target is hovered, so an interactor hovers at most one
            // interactable, unlike the toolkit, where an interactor can hover several valid
            // targets at once.
            if (targets.Count > 0 && targets[0] is XRBaseInteractable first
                && first.isActiveAndEnabled && first.IsHoverableBy(interactor))
                want = first;
            foreach (var hovered in interactor.interactablesHovered.ToArray())
                if (!ReferenceEquals(hovered, want)) HoverExit(interactor, hovered, false);
            if (want != null && !interactor.interactablesHovered.Contains(want)) HoverEnter(interactor, want);
        }

        void HoverEnter(IXRHoverInteractor interactor, IXRHoverInteractable interactable)
        {
            if (!(interactor is XRBaseInteractor i) || !(interactable is XRBaseInteractable x) || i.interactablesHovered.Contains(x)) return;
            i.interactablesHovered.Add(x);
            x.interactorsHovering.Add(i);
            var args = new HoverEnterEventArgs { interactorObject = i, interactableObject = x, manager = this };
            x.hoverEntered.Invoke(args);
        }

        void HoverExit(IXRHoverInteractor interactor, IXRHoverInteractable interactable, bool canceled)
        {
            if (!(interactor is XRBaseInteractor i) || !(interactable is XRBaseInteractable x) || !i.interactablesHovered.Remove(x)) return;
            x.interactorsHovering.Remove(i);
            var args = new HoverExitEventArgs { interactorObject = i, interactableObject = x, manager = this, isCanceled = canceled };
            x.hoverExited.Invoke(args);
        }

        internal void SelectEnter(IXRSelectInteractor interactor, IXRSelectInteractable interactable)
        {
            if (!(interactor is XRBaseInteractor i) || !(interactable is XRBaseInteractable x) || i.interactablesSelected.Contains(x)) return;
            // Single select mode: a grab taken by another hand is let go by the first.
            if (x is XRGrabInteractable)
                foreach (var other in x.interactorsSelecting.ToArray()) SelectExit(other, x, false);
            i.interactablesSelected.Add(x);
            x.interactorsSelecting.Add(i);
            var args = new SelectEnterEventArgs { interactorObject = i, interactableObject = x, manager = this };
            x.OnSelectEntering(args);
            x.selectEntered.Invoke(args);
        }

        internal void SelectExit(IXRSelectInteractor interactor, IXRSelectInteractable interactable) => SelectExit(interactor, interactable, false);

        void SelectExit(IXRSelectInteractor interactor, IXRSelectInteractable interactable, bool canceled)
        {
            if (!(interactor is XRBaseInteractor i) || !(interactable is XRBaseInteractable x) || !i.interactablesSelected.Remove(x)) return;
            x.interactorsSelecting.Remove(i);
            var args = new SelectExitEventArgs { interactorObject = i, interactableObject = x, manager = this, isCanceled = canceled };
            x.selectExited.Invoke(args);
        }

        public void CancelInteractorSelection(IXRSelectInteractor interactor)
        {
            if (interactor is XRBaseInteractor i)
                foreach (var x in i.interactablesSelected.ToArray()) SelectExit(i, x, true);
        }

        public void CancelInteractableSelection(IXRSelectInteractable interactable)
        {
            if (interactable is XRBaseInteractable x)
                foreach (var i in x.interactorsSelecting.ToArray()) SelectExit(i, x, true);
        }

        public void CancelInteractorHover(IXRHoverInteractor interactor)
        {
            if (interactor is XRBaseInteractor i)
                foreach (var x in i.interactablesHovered.ToArray()) HoverExit(i, x, true);
        }

        public void CancelInteractableHover(IXRHoverInteractable interactable)
        {
            if (interactable is XRBaseInteractable x)
                foreach (var i in x.interactorsHovering.ToArray()) HoverExit(i, x, true);
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public interface IXRInteractable
    {
        Transform transform { get; }
    }
    public interface IXRHoverInteractable : IXRInteractable
    {
    }
    public interface IXRSelectInteractable : IXRInteractable
    {
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public enum InteractorHandedness { None, Left, Right }

    public interface IXRInteractor
    {
        Transform transform { get; }
        Transform GetAttachTransform(IXRInteractable interactable);
    }
    public interface IXRHoverInteractor : IXRInteractor
    {
    }
    public interface IXRSelectInteractor : IXRInteractor
    {
    }
}

/*
 * Polls Unity's mouse state once per Update call and turns it into hover, selection and drag
 * callbacks on IInputHandler targets. Hit testing casts a camera ray and only considers handlers
 * whose exact type was enabled with SetSelectable. A left press held past one frame counts as
 * holding. The selected handler then gets holding and dragging calls, and OnHoldingStart and
 * OnHoldingEnd fire when the held target appears or goes away. DragingStateData is the base for
 * the before and after snapshots Figure compares around a drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
namespace DordaTra.SimpleDrawer
{
    public class Inputs
    {
        public bool LeftMouseButtonUp { get; private set; }
        public bool LeftMouseButtonDown { get; private set; }
        public bool RightMouseButtonDown { get; private set; }
        public bool LeftMouseButtonHolding { get; private set; }
        public float MouseHoldingTime { get; private set; }
        public int MouseHoldingFrames { get; private set; }
        public Vector3 MousePositionDelta { get; private set; }
        public Vector3 MouseStartHoldingPosition { get; private set; }
        public IInputHandler CurrentHover { get; private set; }
        public IInputHandler CurrentSelected { get; private set; }
        /// <summary>
        /// The handler that was being held as of the previous Update, or null; its change drives
        /// the holding start and end events.
        /// </summary>
        public IInputHandler LastHoldingTarget { get; private set; }

        public UnityAction<IInputHandler> OnHoldingStart;
        public UnityAction<IInputHandler, Vector3> OnHoldingEnd;

        /// <summary>
        /// Handler position when holding began; OnHoldingEnd reports the handler's current position
        /// minus this.
        /// </summary>
        private Vector3 m_targetStartHoldingPosition;

        private Camera m_camera;

        /// <summary>
        /// Matched against GetType exactly, so a subclass of an enabled type is not selectable.
        /// </summary>
        private HashSet<Type> m_selectableTypes = new HashSet<Type>();

        public Inputs(Camera camera)
        {
            m_camera = camera;
            this.MouseHoldingTime = 0;
            this.MouseHoldingFrames = 0;
            this.LeftMouseButtonHolding = false;
        }
        public void SetSelectable<T>(bool selectable) where T : IInputHandler
        {
            if (selectable)
            {
                m_selectableTypes.Add(typeof(T));
            }
            else
            {
                m_selectableTypes.Remove(typeof(T));
            }
        }
        public void Update(IEnumerable<IInputHandler> handles)
        {
            this.LeftMouseButtonDown = Input.GetMouseButtonDown(0);
            this.RightMouseButtonDown = Input.GetMouseButtonDown(1);
            this.LeftMouseButtonUp = Input.GetMouseButtonUp(0);
            this.MousePositionDelta = Input.mousePositionDelta;

            bool mouse_holding = Input.GetMouseButton(0);
            if (mouse_holding)
            {
                this.MouseHoldingTime += Time.deltaTime;
                this.MouseHoldingFrames++;
            }
            else
            {
                this.MouseHoldingTime = 0;
                this.MouseHoldingFrames = 0;
            }
            bool mousHoldingLastFrame = this.LeftMouseButtonHolding;
            // A press only counts as holding from its second consecutive pressed frame. On the
            // press frame MouseHoldingFrames is 1 and holding is false; on the next frame it is 2
            // and holding becomes true, so a single-frame click never starts a drag.
            this.LeftMouseButtonHolding = mouse_holding && this.MouseHoldingFrames > 1;
            if (!mousHoldingLastFrame && this.LeftMouseButtonHolding)
            {
                this.MouseStartHoldingPosition = Input.mousePosition;
            }



            // The first selectable handler whose IntersectRay hits wins, so the order of handles
            // sets priority.
            this.CurrentHover = null;
            Ray ray = CameraManager.ScreenPointToRay(m_camera, Input.mousePosition);
            foreach (IInputHandler target in handles)
            {
                if (m_selectableTypes.Contains(target.GetType()) && target.IntersectRay(ray))
                {
                    this.CurrentHover = target;
                    break;
                }
            }

            IInputHandler lastSelected = this.CurrentSelected;
            // Either button selects; only the left button also calls OnMouseButtonDown. A press
            // over nothing clears the selection. The previous selection's OnUnSelected runs after
            // the new one's OnSelected.
            if (this.LeftMouseButtonDown || this.RightMouseButtonDown)
            {
                IInputHandler hover = this.CurrentHover;
                if (hover != null)
                {
                    if (this.LeftMouseButtonDown)
                    {
                        hover.OnMouseButtonDown(this);
                    }
                    if (this.CurrentSelected == null || this.CurrentSelected != hover)
                    {

                        this.CurrentSelected = hover;
                        hover.OnSelected(this);

                    }
                }
                else
                {
                    this.CurrentSelected = null;
                }

                if (lastSelected != null && this.CurrentSelected != lastSelected)
                {
                    lastSelected.OnUnSelected(this);
                }
            }

            IInputHandler iInputHandler = null;
            if (this.CurrentSelected != null && this.LeftMouseButtonHolding)
            {
                this.CurrentSelected.OnMouseButtonHolding(this);
                iInputHandler = this.CurrentSelected;
            }
            // End fires before start, so when holding moves from one target to another the old
            // target is closed first. Release, deselection and a target change all end holding.
            if (this.LastHoldingTarget != null && iInputHandler != this.LastHoldingTarget)
            {
                this.OnHoldingEnd?.Invoke(this.LastHoldingTarget, this.LastHoldingTarget.Position - this.m_targetStartHoldingPosition);
            }
            if (iInputHandler != null && this.LastHoldingTarget != iInputHandler)
            {
                this.m_targetStartHoldingPosition = iInputHandler.Position;
                this.OnHoldingStart?.Invoke(iInputHandler);
            }
            if (iInputHandler != null)
            {
                // Drag callbacks are only sent on frames where the mouse actually moved.
                if (Input.mousePositionDelta.magnitude > 0)
                {
                    iInputHandler.OnMouseButtonDraging(this);
                }
            }
            this.LastHoldingTarget = iInputHandler;

        }

        public void Deselect()
        {
            if (this.CurrentSelected != null)
            {
                this.CurrentSelected.OnUnSelected(this);
                this.CurrentSelected = null;
            }
        }


    }
    /// <summary>
    /// Captures the element's id and exact runtime type so a snapshot can be matched to the element
    /// it came from; subclasses define what counts as a change.
    /// </summary>
    public abstract class DragingStateData
    {
        public int TargetId { get; private set; }
        public Type TargetType { get; private set; }
        public DragingStateData(IInputHandler target)
        {
            this.TargetId = target.Id;
            this.TargetType = target.GetType();
        }
        public abstract bool IsDataChanged(DragingStateData otherData);
    }
}

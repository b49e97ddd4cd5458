/*
 * Adapts one robot program statement for a tree view. It exposes the statement, a fixed icon path
 * string for each statement interface, and a caption built by putting the statement's property
 * values into a template chosen for its type. The constructor subscribes to change notifications
 * on the Name property, on every statement property and, for position statements, on every
 * property of each position frame, so any edit raises a change for DisplayText. A non-immediate
 * Executing event sets IsExecuting and hooks the executor's StatementExecuted event and the
 * simulation's reset event; either of these clears the flag again. Dispose detaches the name and
 * Executing handlers and drops the statement reference.
 */
using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using NordaVio.Applications.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using VisualComponents.Create3D;

namespace NordaVio.Applications.JobMap
{
    /// <summary>
    /// Derives from PropertyChangedBase, so NotifyOfPropertyChange raises INotifyPropertyChanged
    /// for the view's bindings.
    /// </summary>
    public class RslStatementWrapper : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Set by the constructor and set back to null by Dispose.
        /// </summary>
        IStatement m_Statement = null;
        public RslStatementWrapper(IStatement s)
        {
            m_Statement = s;
            // Precondition: the statement must also be an IPropertyContainer and each property an
            // INotifyPropertyChanged, because the results of the as-casts are dereferenced
            // directly. The Name property is kept in a field so Dispose can detach its handler
            // later.
            m_NameProp = (m_Statement as IPropertyContainer).GetProperty("Name");
            (m_NameProp as INotifyPropertyChanged).PropertyChanged += RslStatementWrapper_PropertyChanged;
            // Every statement property feeds the caption, since any of them can appear as a
            // __PropertyName__ token in a template.
            foreach (IProperty property in (m_Statement as IPropertyContainer).Properties)
            {
                (property as INotifyPropertyChanged).PropertyChanged += RslStatementWrapper_PropertyChanged;
            }
            // Position statements also listen to the properties of each of their frames, so an
            // edit to a frame refreshes the caption, which includes the frame names.
            if (m_Statement is IPositionStatement pStatement)
            {
                foreach (IPositionFrame pFrame in pStatement.Positions)
                {
                    // The frame must implement IPropertyContainer, and each of its properties
                    // INotifyPropertyChanged.
                    IList< IProperty > prpItems = (pFrame as IPropertyContainer).Properties;
                    foreach(IProperty prpItem in prpItems)
                        (prpItem as INotifyPropertyChanged).PropertyChanged += RslStatementWrapper_PropertyChanged;
                }
            }
            // Subscribed through the parameter s, which is the same object stored in m_Statement;
            // Dispose removes the handler through m_Statement.
            s.Executing += statement_Executing;
        }

        /// <summary>
        /// One handler serves every subscribed property. It ignores which property changed and
        /// always invalidates DisplayText, so the view reads the whole caption again.
        /// </summary>
        private void RslStatementWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyOfPropertyChange("DisplayText");
        }

        /// <summary>
        /// Gives bindings and callers the wrapped statement itself; it returns null after Dispose.
        /// </summary>
        public IStatement Statement
        {
            get { return m_Statement; }
        }

        /// <summary>
        /// Assumes the statement implements INamed; this is also the caption fallback in
        /// DisplayText.
        /// </summary>
        public string Name { get { return (m_Statement as INamed).Name; } }

        /// <summary>
        /// Looks up an icon by interface type, so a caller can get one without a wrapper instance.
        /// T is compared for exact type equality, so a derived or implementing type falls through
        /// to the default string. Unlike ImageSvg, it also has an entry for IkbTouchupable.
        /// </summary>
        public static string getImageSvg<T>() 
        {
            if (typeof(T) == typeof(IJointMotionStatement)) return "M0,0z M16,16z M 11,8 c -1,0 -1,2 -3,2 -1,0 -2,-2.5 -3,-2.5 -2,0 -1,2.5 -4,2.5 0,-0.5 0,-0.5 0,-1 3,0 2,-2.5 4,-2.5 1,0 2,2.5 3,2.5 2,0 2,-2 3,-2 0,0 0,0 0,-2 3,3 3,3 3,3 0,0 0,0 -3,3 0,0 0,-2 0,-3 z";
            if (typeof(T) == typeof(ILinearMotionStatement)) return "M0,0z M16,16z M 2,8 l 0,-1 9,0 0,-3 3.5,3.5 -3.5,3.5 0,-3 -9,0 z";
            if (typeof(T) == typeof(IPrintStatement)) return "M 0,0 z  M 16,16z M 4,2 4,10 2,13 l 1,1 8,0 3,-2 0,-10 -10,0 z m 0.875,1 8,0 0,8 L 8.875,9 6.875,13 l -4,0 2,-3 0,-7 z M 9.5,10 12,12 10.5,13 8,13 9.5,10 z M0,0 m 5.5,3 -1,1.5 -1.5,0 -0.5,-1 -1,0 -0.5,1 0,2 0.5,1 1,0 0.5,-1 1.5,0 1,1.5 1,0 1,-1 0.03125,-0.96875 2,-0.5 -2,-0.5 0,-1 -1,-1 z M 2,4 2.5,5 2.5,6 2,7 1.5,6 1.5,5 z m 4,-0.5 1,1 0,2 -1,1 L 5.5,7 6,6.5 6,4.5 5.5,4 z M 3,5 5.5,5 5.5,6 3,6 z";
            if (typeof(T) == typeof(ICallStatement)) return "F0 M 0,0 z M 16,16z M 10,8 l -1,0 0,-1 -1.5,0 -0.5,0.5 0,1.5 1.5,0 1.5,0 0,4 -2,0 -2,0 0,-1 0,-1 1,-0 0,1 2,0  0,-2  -1.5,0 -1.5,0 0,-1.5 0,-1.5 1,-1 3,0 c 0,0 0,1 0,2 z M 4,3 l 7,0 3,3 0,9 -10,0 z m 9,4 -3,0 0,-3 -5,0 0,10 8,0 z M 11,4.5 l 0,1.5 1.5,0 z M 2,0 l 2,2 2,-2 0,5 -5,0 2,-2 -2,-2  z";
            if (typeof(T) == typeof(IDelayStatement)) return "M0,0z M16,16z M 6.5,0.5 l 0,1 1,0 0,1.0313 c -3.3522689,0.2593 -6,3.0499 -6,6.4687 0,3.5899 2.9101491,6.5 6.5,6.5 3.589851,0 6.5,-2.9101 6.5,-6.5 0,-3.4188 -2.647731,-6.2094 -6,-6.4687 l 0,-1.0313 1,0 0,-1 -3,0 z m 1.5,3 c 3.037566,0 5.5,2.4624 5.5,5.5 0,3.0376 -2.462434,5.5 -5.5,5.5 -3.0375661,0 -5.5,-2.4624 -5.5,-5.5 0,-3.0376 2.4624339,-5.5 5.5,-5.5 z m 0,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m -3,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 6,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 l -2.5,2.5 -2.5,0 0,1 2.5,0 c 0.2761424,0 0.5,-0.2238 0.5,-0.5 l 2.5,-2.5 c 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -7,3 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 8,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.223858,0.5 0.5,0.5 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -7,3 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 6,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.223858,0.5 0.5,0.5 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -3,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z";
            if (typeof(T) == typeof(ISetDigitalOutputStatement)) return "F0 M0,0z M 16,16 z M 5,7 l 6,0 0,-2 4,3.5 -4,3.5 0,-2 -6,0 z M 2,2 l -1,1 0,10 1,1 7,0 1,-1 0,-10 -1,-1 -7,0 z m 0.5,1 6,0 0.5,0.5 0,9 -0.5,0.5 -6,0 -0.5,-0.5 0,-9 0.5,-0.5 z";
            if (typeof(T) == typeof(IWaitDigitalInputStatement)) return "F0 M0,0z M 16,16 z M 1,7  l 6,0 0,-2 4,3.5 -4,3.5 0,-2 -6,0 z M 6,2 l -1,1 0,10 1,1 7,0 1,-1 0,-10 -1,-1 -7,0 z m 0.5,1 6,0 0.5,0.5 0,9 -0.5,0.5 -6,0 -0.5,-0.5 0,-9 0.5,-0.5 z";
            if (typeof(T) == typeof(ISetBaseStatement)) return "M 0,0 z M 16,16 z M  0,0 m 3,0 -3,5 2,0 0,4.5 c 0.3210408,-0.11432 0.6592131,-0.1731038 1,-0.173828 0.3408996,0.00135 0.6790752,0.060796 1,0.175781 l 0,-4.5641738 2,0 z m 7.991071,10 0,2 -4.5622205,0 c 0.11432,0.321041 0.1731039,0.659213 0.1738281,1 -0.00135,0.3409 -0.060796,0.679075 -0.1757812,1 l 4.5641736,0 0,2 L 16,13 Z M 2.688 10 A 3 3 0 0 0 0 13 A 3 3 0 0 0 3 16 A 3 3 0 0 0 6 13 A 3 3 0 0 0 3 10 A 3 3 0 0 0 2.688 10 z M 2.812 10.53 A 2.503 2.503 0 0 1 2.969 10.53 A 2.503 2.503 0 0 1 5.469 13.03 A 2.503 2.503 0 0 1 2.969 15.53 A 2.503 2.503 0 0 1 0.4688 13.03 A 2.503 2.503 0 0 1 2.812 10.53 z M 3 12.5 C 2.725 12.5 2.5 12.73 2.5 13 C 2.5 13.27 2.725 13.5 3 13.5 C 3.275 13.5 3.5 13.27 3.5 13 C 3.5 12.73 3.275 12.5 3 12.5 z M  0  0 m 14,6 q 0,0.5274 -0.214844,0.9424 -0.209961,0.415 -0.581054,0.6885 -0.429688,0.3223 -0.947266,0.459 -0.512695,0.1367 -1.303711,0.1367 l -3.1738279,0 0,-7.2705 2.8222659,0 q 0.878906,0 1.284179,0.059 0.410157,0.059 0.810547,0.2588 0.415039,0.2099 0.615235,0.5664 0.205078,0.3515 0.205078,0.8056 0,0.5274 -0.278321,0.9327 -0.27832,0.4003 -0.786132,0.625 l 0,0.039 q 0.71289,0.1416 1.127929,0.586 0.419922,0.4443 0.419922,1.1718 z m -2.402344,-2.9883 q 0,-0.1806 -0.09277,-0.3613 -0.08789,-0.1806 -0.317383,-0.2685 -0.205078,-0.078 -0.512695,-0.083 -0.302735,-0.01 -0.854492,-0.01 l -0.175782,0 0,1.5381 0.292969,0 q 0.444336,0 0.756836,-0.015 0.3125,-0.015 0.493164,-0.098 0.253906,-0.1123 0.332031,-0.2881 0.07813,-0.1807 0.07813,-0.4151 z m 0.458985,2.959 q 0,-0.3467 -0.136719,-0.5322 -0.131836,-0.1904 -0.454102,-0.2832 -0.219726,-0.063 -0.605468,-0.068 -0.385742,0 -0.805664,0 l -0.410157,0 0,1.8115 0.136719,0 q 0.791016,0 1.132813,0 0.341797,0 0.629882,-0.127 0.292969,-0.122 0.400391,-0.3222 0.112305,-0.2051 0.112305,-0.4688 z";
            if (typeof(T) == typeof(ISetToolStatement)) return "M 0,0 z M 16,16 z M  0,0 m 3,0 -3,5 2,0 0,4.5 c 0.3210408,-0.11432 0.6592131,-0.1731038 1,-0.173828 0.3408996,0.00135 0.6790752,0.060796 1,0.175781 l 0,-4.5641738 2,0 z m 7.991071,10 0,2 -4.5622205,0 c 0.11432,0.321041 0.1731039,0.659213 0.1738281,1 -0.00135,0.3409 -0.060796,0.679075 -0.1757812,1 l 4.5641736,0 0,2 L 16,13 Z M 2.688 10 A 3 3 0 0 0 0 13 A 3 3 0 0 0 3 16 A 3 3 0 0 0 6 13 A 3 3 0 0 0 3 10 A 3 3 0 0 0 2.688 10 z M 2.812 10.53 A 2.503 2.503 0 0 1 2.969 10.53 A 2.503 2.503 0 0 1 5.469 13.03 A 2.503 2.503 0 0 1 2.969 15.53 A 2.503 2.503 0 0 1 0.4688 13.03 A 2.503 2.503 0 0 1 2.812 10.53 z M 3 12.5 C 2.725 12.5 2.5 12.73 2.5 13 C 2.5 13.27 2.725 13.5 3 13.5 C 3.275 13.5 3.5 13.27 3.5 13 C 3.5 12.73 3.275 12.5 3 12.5 z M  14,4 m-2,0 0,5 -2,0 0,-5 -2,0 0,-2 6,0  0,2 z";
            if (typeof(T) == typeof(IHaltStatement)) return "M 0,0 z M16,16 z  M 8,2 c -3.3137085,0 -6,2.6863 -6,6 0,3.3137 2.6862915,6 6,6 3.313708,0 6,-2.6863 6,-6 0,-3.3137 -2.686292,-6 -6,-6 z m 0,1 c 2.761424,0 5,2.2386 5,5 0,2.7614 -2.238576,5 -5,5 -2.7614237,0 -5,-2.2386 -5,-5 0,-2.7614 2.2385763,-5 5,-5 z M 0,0 m 5.5,10 2,-2 -2,-2 0.5,-0.5 2,2 2,-2 0.5,0.5 -2,2 2,2 -0.5,0.5 -2,-2 -2,2 z";
            if (typeof(T) == typeof(IkbTouchupable)) return "M0,0z M16,16z M8,3 A 5,5 0 1 1  8,13 A  5,5  0  1  1  8,3 z"; 

            // Default string for any other T. It is the same value ImageSvg returns for a
            // statement that matches none of its interfaces.
            return "M0 0 z M 16 16 z M 4 4 4 12 12 12 12 4 z";
        }

        /// <summary>
        /// Instance counterpart of getImageSvg, returning the same strings. It tests the statement
        /// with is, so the first interface in this order that the statement implements decides the
        /// icon. For example, an object implementing both ISetBaseStatement and ISetToolStatement
        /// gets the ISetBaseStatement string.
        /// </summary>
        public string ImageSvg
        {
            get
            {
                if (m_Statement is IJointMotionStatement) return "M0,0z M16,16z M 11,8 c -1,0 -1,2 -3,2 -1,0 -2,-2.5 -3,-2.5 -2,0 -1,2.5 -4,2.5 0,-0.5 0,-0.5 0,-1 3,0 2,-2.5 4,-2.5 1,0 2,2.5 3,2.5 2,0 2,-2 3,-2 0,0 0,0 0,-2 3,3 3,3 3,3 0,0 0,0 -3,3 0,0 0,-2 0,-3 z";
                if (m_Statement is ILinearMotionStatement) return "M0,0z M16,16z M 2,8 l 0,-1 9,0 0,-3 3.5,3.5 -3.5,3.5 0,-3 -9,0 z";
                if (m_Statement is IPrintStatement) return "M 0,0 z  M 16,16z M 4,2 4,10 2,13 l 1,1 8,0 3,-2 0,-10 -10,0 z m 0.875,1 8,0 0,8 L 8.875,9 6.875,13 l -4,0 2,-3 0,-7 z M 9.5,10 12,12 10.5,13 8,13 9.5,10 z M0,0 m 5.5,3 -1,1.5 -1.5,0 -0.5,-1 -1,0 -0.5,1 0,2 0.5,1 1,0 0.5,-1 1.5,0 1,1.5 1,0 1,-1 0.03125,-0.96875 2,-0.5 -2,-0.5 0,-1 -1,-1 z M 2,4 2.5,5 2.5,6 2,7 1.5,6 1.5,5 z m 4,-0.5 1,1 0,2 -1,1 L 5.5,7 6,6.5 6,4.5 5.5,4 z M 3,5 5.5,5 5.5,6 3,6 z";
                if (m_Statement is ICallStatement) return "F0 M 0,0 z M 16,16z M 10,8 l -1,0 0,-1 -1.5,0 -0.5,0.5 0,1.5 1.5,0 1.5,0 0,4 -2,0 -2,0 0,-1 0,-1 1,-0 0,1 2,0  0,-2  -1.5,0 -1.5,0 0,-1.5 0,-1.5 1,-1 3,0 c 0,0 0,1 0,2 z M 4,3 l 7,0 3,3 0,9 -10,0 z m 9,4 -3,0 0,-3 -5,0 0,10 8,0 z M 11,4.5 l 0,1.5 1.5,0 z M 2,0 l 2,2 2,-2 0,5 -5,0 2,-2 -2,-2  z";
                if (m_Statement is IDelayStatement) return "M0,0z M16,16z M 6.5,0.5 l 0,1 1,0 0,1.0313 c -3.3522689,0.2593 -6,3.0499 -6,6.4687 0,3.5899 2.9101491,6.5 6.5,6.5 3.589851,0 6.5,-2.9101 6.5,-6.5 0,-3.4188 -2.647731,-6.2094 -6,-6.4687 l 0,-1.0313 1,0 0,-1 -3,0 z m 1.5,3 c 3.037566,0 5.5,2.4624 5.5,5.5 0,3.0376 -2.462434,5.5 -5.5,5.5 -3.0375661,0 -5.5,-2.4624 -5.5,-5.5 0,-3.0376 2.4624339,-5.5 5.5,-5.5 z m 0,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m -3,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 6,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 l -2.5,2.5 -2.5,0 0,1 2.5,0 c 0.2761424,0 0.5,-0.2238 0.5,-0.5 l 2.5,-2.5 c 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -7,3 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 8,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.223858,0.5 0.5,0.5 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -7,3 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z m 6,0 c -0.276142,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.223858,0.5 0.5,0.5 0.276142,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.223858,-0.5 -0.5,-0.5 z m -3,1 c -0.2761424,0 -0.5,0.2239 -0.5,0.5 0,0.2761 0.2238576,0.5 0.5,0.5 0.2761424,0 0.5,-0.2239 0.5,-0.5 0,-0.2761 -0.2238576,-0.5 -0.5,-0.5 z";
                if (m_Statement is ISetDigitalOutputStatement) return "F0 M0,0z M 16,16 z M 5,7 l 6,0 0,-2 4,3.5 -4,3.5 0,-2 -6,0 z M 2,2 l -1,1 0,10 1,1 7,0 1,-1 0,-10 -1,-1 -7,0 z m 0.5,1 6,0 0.5,0.5 0,9 -0.5,0.5 -6,0 -0.5,-0.5 0,-9 0.5,-0.5 z";
                if (m_Statement is IWaitDigitalInputStatement) return "F0 M0,0z M 16,16 z M 1,7  l 6,0 0,-2 4,3.5 -4,3.5 0,-2 -6,0 z M 6,2 l -1,1 0,10 1,1 7,0 1,-1 0,-10 -1,-1 -7,0 z m 0.5,1 6,0 0.5,0.5 0,9 -0.5,0.5 -6,0 -0.5,-0.5 0,-9 0.5,-0.5 z";
                if (m_Statement is ISetBaseStatement) return "M 0,0 z M 16,16 z M  0,0 m 3,0 -3,5 2,0 0,4.5 c 0.3210408,-0.11432 0.6592131,-0.1731038 1,-0.173828 0.3408996,0.00135 0.6790752,0.060796 1,0.175781 l 0,-4.5641738 2,0 z m 7.991071,10 0,2 -4.5622205,0 c 0.11432,0.321041 0.1731039,0.659213 0.1738281,1 -0.00135,0.3409 -0.060796,0.679075 -0.1757812,1 l 4.5641736,0 0,2 L 16,13 Z M 2.688 10 A 3 3 0 0 0 0 13 A 3 3 0 0 0 3 16 A 3 3 0 0 0 6 13 A 3 3 0 0 0 3 10 A 3 3 0 0 0 2.688 10 z M 2.812 10.53 A 2.503 2.503 0 0 1 2.969 10.53 A 2.503 2.503 0 0 1 5.469 13.03 A 2.503 2.503 0 0 1 2.969 15.53 A 2.503 2.503 0 0 1 0.4688 13.03 A 2.503 2.503 0 0 1 2.812 10.53 z M 3 12.5 C 2.725 12.5 2.5 12.73 2.5 13 C 2.5 13.27 2.725 13.5 3 13.5 C 3.275 13.5 3.5 13.27 3.5 13 C 3.5 12.73 3.275 12.5 3 12.5 z M  0  0 m 14,6 q 0,0.5274 -0.214844,0.9424 -0.209961,0.415 -0.581054,0.6885 -0.429688,0.3223 -0.947266,0.459 -0.512695,0.1367 -1.303711,0.1367 l -3.1738279,0 0,-7.2705 2.8222659,0 q 0.878906,0 1.284179,0.059 0.410157,0.059 0.810547,0.2588 0.415039,0.2099 0.615235,0.5664 0.205078,0.3515 0.205078,0.8056 0,0.5274 -0.278321,0.9327 -0.27832,0.4003 -0.786132,0.625 l 0,0.039 q 0.71289,0.1416 1.127929,0.586 0.419922,0.4443 0.419922,1.1718 z m -2.402344,-2.9883 q 0,-0.1806 -0.09277,-0.3613 -0.08789,-0.1806 -0.317383,-0.2685 -0.205078,-0.078 -0.512695,-0.083 -0.302735,-0.01 -0.854492,-0.01 l -0.175782,0 0,1.5381 0.292969,0 q 0.444336,0 0.756836,-0.015 0.3125,-0.015 0.493164,-0.098 0.253906,-0.1123 0.332031,-0.2881 0.07813,-0.1807 0.07813,-0.4151 z m 0.458985,2.959 q 0,-0.3467 -0.136719,-0.5322 -0.131836,-0.1904 -0.454102,-0.2832 -0.219726,-0.063 -0.605468,-0.068 -0.385742,0 -0.805664,0 l -0.410157,0 0,1.8115 0.136719,0 q 0.791016,0 1.132813,0 0.341797,0 0.629882,-0.127 0.292969,-0.122 0.400391,-0.3222 0.112305,-0.2051 0.112305,-0.4688 z";
                if (m_Statement is ISetToolStatement) return "M 0,0 z M 16,16 z M  0,0 m 3,0 -3,5 2,0 0,4.5 c 0.3210408,-0.11432 0.6592131,-0.1731038 1,-0.173828 0.3408996,0.00135 0.6790752,0.060796 1,0.175781 l 0,-4.5641738 2,0 z m 7.991071,10 0,2 -4.5622205,0 c 0.11432,0.321041 0.1731039,0.659213 0.1738281,1 -0.00135,0.3409 -0.060796,0.679075 -0.1757812,1 l 4.5641736,0 0,2 L 16,13 Z M 2.688 10 A 3 3 0 0 0 0 13 A 3 3 0 0 0 3 16 A 3 3 0 0 0 6 13 A 3 3 0 0 0 3 10 A 3 3 0 0 0 2.688 10 z M 2.812 10.53 A 2.503 2.503 0 0 1 2.969 10.53 A 2.503 2.503 0 0 1 5.469 13.03 A 2.503 2.503 0 0 1 2.969 15.53 A 2.503 2.503 0 0 1 0.4688 13.03 A 2.503 2.503 0 0 1 2.812 10.53 z M 3 12.5 C 2.725 12.5 2.5 12.73 2.5 13 C 2.5 13.27 2.725 13.5 3 13.5 C 3.275 13.5 3.5 13.27 3.5 13 C 3.5 12.73 3.275 12.5 3 12.5 z M  14,4 m-2,0 0,5 -2,0 0,-5 -2,0 0,-2 6,0  0,2 z";
                if (m_Statement is IHaltStatement) return "M 0,0 z M16,16 z  M 8,2 c -3.3137085,0 -6,2.6863 -6,6 0,3.3137 2.6862915,6 6,6 3.313708,0 6,-2.6863 6,-6 0,-3.3137 -2.686292,-6 -6,-6 z m 0,1 c 2.761424,0 5,2.2386 5,5 0,2.7614 -2.238576,5 -5,5 -2.7614237,0 -5,-2.2386 -5,-5 0,-2.7614 2.2385763,-5 5,-5 z M 0,0 m 5.5,10 2,-2 -2,-2 0.5,-0.5 2,2 2,-2 0.5,0.5 -2,2 2,2 -0.5,0.5 -2,-2 -2,2 z";
                // Reached by any statement outside the listed interfaces, including IkbTouchupable
                // ones, which only the static lookup handles.
                return "M0 0 z M 16 16 z M 4 4 4 12 12 12 12 4 z";
            }
        }

        /// <summary>
        /// Picks a template by the first statement interface that matches and lets FillTemplate
        /// substitute the tokens. A token is a property name wrapped in double underscores. For
        /// example, with Delay = 2 the text "Wait __Delay__ seconds" becomes "Wait 2 seconds".
        /// Motion templates use the frame token, which FillTemplate fills from the first frame's
        /// name.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (m_Statement is IJointMotionStatement) return FillTemplate("JointMotion __Position_0_Name__");
                if (m_Statement is ILinearMotionStatement) return FillTemplate("LineairMotion __Position_0_Name__");
                if (m_Statement is IPrintStatement) return FillTemplate("Comment: __Message__");
                if (m_Statement is ICallStatement) return FillTemplate("Call __Routine__");
                if (m_Statement is IDelayStatement) return FillTemplate("Wait __Delay__ seconds");
                if (m_Statement is ISetDigitalOutputStatement) return FillTemplate("Set output __OutputPort__ to __OutputValue__");
                if (m_Statement is IWaitDigitalInputStatement) return FillTemplate("Wait until input __InputPort__ is __InputValue__");
                if (m_Statement is ISetBaseStatement) return FillTemplate("Change __Base__");
                if (m_Statement is ISetToolStatement) return FillTemplate("Change __Tool__");
                // Halt has no tokens, so FillTemplate returns the text unchanged.
                if (m_Statement is IHaltStatement) return FillTemplate("Halt");

                // Other statements may carry their own template in a property named DisplayText;
                // that value is filled like the built-in templates. Without such a property the
                // caption is just the statement name.
                if (cksTokens.HasProperty(m_Statement as IPropertyContainer, "DisplayText"))
                    return FillTemplate( (m_Statement as IPropertyContainer).GetProperty("DisplayText").Value as string);
                else
                    return Name;
            }
        }

        /// <summary>
        /// Replaces each __PropertyName__ token with the value's ToString() result, and a null
        /// value gives an empty string. A token that names no property stays in the text as
        /// written. Property values are replaced first and frame names second. As a result,
        /// __Position_0_Name__ is filled by the frame loop unless a property with exactly that name
        /// exists.
        /// </summary>
        private string FillTemplate(string template)
        {
            string strResult = template;
            if (m_Statement != null)
            {
                // ToString() without arguments uses the current culture, so numbers follow the
                // user's locale; for example, 0.5 may show as 0,5.
                foreach (Tuple<string, object> item in (m_Statement as IPropertyContainer).PropertyNamesAndValues)
                {
                    // Every property is applied in turn, so a value whose text itself contains a
                    // later __Name__ token would also be replaced by that later property.
                    strResult = strResult.Replace("__" + item.Item1 + "__", (item.Item2 == null) ? string.Empty : item.Item2.ToString());
                }


                // vervang de Position namen als een statement dat heeft
                if (m_Statement is IPositionStatement pStatement)
                {
                    // The index counts frames in enumeration order. A template that refers to
                    // position 1 on a statement with one frame keeps the raw token.
                    int positionIdx = 0;
                    foreach (IPositionFrame pFrame in pStatement.Positions)
                    {
                        // The index is formatted with InvariantCulture so the token text does not
                        // depend on locale. The frame must implement INamed.
                        strResult = strResult.Replace("__Position_" + positionIdx.ToString(CultureInfo.InvariantCulture) + "_Name__", (pFrame as INamed).Name);
                        positionIdx++;
                    }
                }
            }

            return strResult;
        }

        /// <summary>
        /// Kept separately so Dispose can detach the handler attached to the Name property.
        /// </summary>
        private IProperty m_NameProp;
        private bool m_isExpanded;
        /// <summary>
        /// Raises the change only when the value differs, so setting the same value again from the
        /// tree view sends no notification. It is virtual, so a derived wrapper can override it.
        /// </summary>
        public virtual bool IsExpanded
        {
            get { return m_isExpanded; }
            set
            {
                if (value != m_isExpanded)
                {
                    m_isExpanded = value;
                    NotifyOfPropertyChange("IsExpanded");
                }
            }
        }
        private bool m_isSelected;
        /// <summary>
        /// Same change-only notification as IsExpanded; the comparison is taken before the
        /// assignment so the old value is still available.
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                bool changed = (value != m_isSelected);
                m_isSelected = value;
                if (changed) NotifyOfPropertyChange("IsSelected");
            }
        }
        private bool m_IsExecuting = false;
        /// <summary>
        /// Notifies on every set, even when the value is unchanged. It is set by the execution,
        /// completion and reset handlers below.
        /// </summary>
        public bool IsExecuting
        {
            get { return m_IsExecuting; }
            set
            {
                m_IsExecuting = value;
                NotifyOfPropertyChange("IsExecuting");
            }
        }
        /// <summary>
        /// The executor that reported this statement as running. It is kept so a simulation reset
        /// can remove the StatementExecuted handler if completion never arrived.
        /// </summary>
        private IExecutor m_statementExecutor;

        /// <summary>
        /// Runs when the wrapped statement starts. Immediate executions are ignored, so only runs
        /// of the program mark the row. A run hooks StatementExecuted on the executor and
        /// SimulationReset on the simulation, and each of those handlers undoes its own
        /// subscription.
        /// </summary>
        private void statement_Executing(object sender, StatementExecutingEventArgs e)
        {
            if (Statement == null)
            {
                // After Dispose the statement reference is null, so the handler detaches itself
                // through the sender instead.
                if (sender is IStatement stmnt) stmnt.Executing -= statement_Executing;
            }
            if (!e.IsImmediate)
            {
                IsExecuting = true;
                m_statementExecutor = e.Executor;
                e.Executor.StatementExecuted += Executor_StatementExecuted;

                // The application is taken from the Caliburn.Micro IoC container. If there is no
                // application or simulation, no reset handler is attached and only
                // StatementExecuted clears the flag.
                var app = IoC.Get<IApplication>();
                if (app == null) return;
                var simulation = app.Simulation;
                if (simulation == null) return;
                simulation.SimulationReset -= simulation_SimulationReset;
                simulation.SimulationReset += simulation_SimulationReset;
            }
        }

        /// <summary>
        /// The executor reports every statement it finishes, so the handler compares the Pointer
        /// values of both statements through IWrapper and acts only on its own. Both statements
        /// must implement IWrapper. The SimulationReset subscription is left in place here, so it
        /// stays attached until the next reset fires.
        /// </summary>
        private void Executor_StatementExecuted(object sender, StatementExecutedEventArgs e)
        {
            if (Statement == null)
            {
                e.Executor.StatementExecuted -= Executor_StatementExecuted;
                m_statementExecutor = null;
                return;
            }
            if ((e.Statement as IWrapper).Pointer.Equals((Statement as IWrapper).Pointer))
            {
                IsExecuting = false;
                // Unsubscribed here so the executor stops calling this wrapper for later
                // statements.
                e.Executor.StatementExecuted -= Executor_StatementExecuted;
                m_statementExecutor = null;
            }
        }
        /// <summary>
        /// Clears the running mark when the simulation is reset, whether or not the statement
        /// finished. It detaches from the executor if one is still stored, and then from the
        /// simulation, which is taken to be the event sender.
        /// </summary>
        private void simulation_SimulationReset(object sender, EventArgs e)
        {
            var simulation = sender as ISimulation;
            if (m_statementExecutor != null)
            {
                m_statementExecutor.StatementExecuted -= Executor_StatementExecuted;
                m_statementExecutor = null;
            }
            IsExecuting = false;
            simulation.SimulationReset -= simulation_SimulationReset;
        }

        #region IDisposable Support
        /// <summary>
        /// Public entry that calls the virtual overload with true. The class has no finalizer, so
        /// this is the only path into the cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Detaches the property and Executing handlers and sets both fields to null. The null checks
        /// make a second call do nothing. The disposing flag is not read, so the cleanup is the
        /// same for either argument.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_NameProp != null) { (m_NameProp as INotifyPropertyChanged).PropertyChanged -= RslStatementWrapper_PropertyChanged; m_NameProp = null; }
            if (m_Statement != null)
            {
                foreach (IProperty property in (m_Statement as IPropertyContainer).Properties)
                    (property as INotifyPropertyChanged).PropertyChanged -= RslStatementWrapper_PropertyChanged;
                if (m_Statement is IPositionStatement pStatement)
                {
                    foreach (IPositionFrame pFrame in pStatement.Positions)
                        foreach (IProperty prpItem in (pFrame as IPropertyContainer).Properties)
                            (prpItem as INotifyPropertyChanged).PropertyChanged -= RslStatementWrapper_PropertyChanged;
                }
                m_Statement.Executing -= statement_Executing;
                m_Statement = null;
            }
        }
        #endregion
    }
}

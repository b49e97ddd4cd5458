// Stand-in for the host API (VisualComponents.UX.Shared): UX-side property types. UxProperty<T> is a standalone
// typed property (name and value) for command panels; ILayoutPropertyList is a layout item that is only a
// property list (shown in the host's property panel), with LayoutPropertyList as its plain in-memory form
// (ISimWorld.CreateLayoutItem<ILayoutPropertyList>(name) creates one).
using System;
using VisualComponents.Create3D;

namespace VisualComponents.UX.Shared
{
    public class UxProperty<T> : Property<T>
    {
        public UxProperty(string name, T value)
            : base(name)
        {
            Value = value;
        }
    }

    public interface ILayoutPropertyList : IPropertyContainer, IDisposable
    {
        void BeginChangeBatch();
        void EndChangeBatch();
    }

    public class LayoutPropertyList : PropertyContainer, ILayoutPropertyList
    {
        private int m_BatchDepth;

        public LayoutPropertyList(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Starts a batch of changes: the host updates its panel once, at the end of the outermost batch.</summary>
        public void BeginChangeBatch()
        {
            m_BatchDepth++;
        }

        public void EndChangeBatch()
        {
            if (m_BatchDepth > 0 && --m_BatchDepth == 0)
            {
                OnPropertyContainerChanged();
            }
        }

        /// <summary>Removes all properties of the list.</summary>
        public void Dispose()
        {
            while (Properties.Count > 0)
            {
                DeleteProperty(Properties[Properties.Count - 1]);
            }
        }
    }
}

// Stand-in for the host API (VisualComponents.Create3D): the world. SimWorld holds the components (their root
// nodes hang under WorldRoot) and the layout items (collision detectors, property lists), and raises
// ComponentAdded / ComponentRemoving. Build a world: var world = new SimWorld(); world.Add(component) or
// world.CreateComponent(name).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VisualComponents.UX.Shared;

namespace VisualComponents.Create3D
{
    public class ComponentAddedEventArgs : EventArgs
    {
        public ComponentAddedEventArgs(ISimComponent component)
        {
            Component = component;
        }

        public ISimComponent Component { get; private set; }
    }

    public class ComponentRemovingEventArgs : EventArgs
    {
        public ComponentRemovingEventArgs(ISimComponent component)
        {
            Component = component;
        }

        public ISimComponent Component { get; private set; }
    }

    public interface ISimWorld
    {
        ISimNode WorldRoot { get; }
        ReadOnlyCollection<ISimComponent> Components { get; }
        IEnumerable<object> LayoutItems { get; }
        event EventHandler<ComponentAddedEventArgs> ComponentAdded;
        event EventHandler<ComponentRemovingEventArgs> ComponentRemoving;
        ISimComponent CreateComponent(string name);
        void DeleteComponent(ISimComponent component);
        ISimComponent FindComponent(string name);
        T CreateLayoutItem<T>(string name) where T : class;
        object FindLayoutItem(string name);
        void DeleteLayoutItem(object item);
    }

    public class SimWorld : ISimWorld
    {
        private readonly List<ISimComponent> m_Components = new List<ISimComponent>();
        private readonly List<KeyValuePair<string, object>> m_LayoutItems = new List<KeyValuePair<string, object>>();

        public SimWorld()
        {
            WorldRoot = new SimNode("World", null);
        }

        public event EventHandler<ComponentAddedEventArgs> ComponentAdded;
        public event EventHandler<ComponentRemovingEventArgs> ComponentRemoving;

        public ISimNode WorldRoot { get; private set; }
        public ReadOnlyCollection<ISimComponent> Components { get { return m_Components.ToList().AsReadOnly(); } }
        public IEnumerable<object> LayoutItems { get { return m_LayoutItems.Select(i => i.Value).ToList(); } }

        /// <summary>Adds a component (root node under WorldRoot unless already attached elsewhere) and raises ComponentAdded.</summary>
        public void Add(ISimComponent component)
        {
            if (m_Components.Contains(component))
            {
                return;
            }
            if (component.RootNode.Parent == null)
            {
                component.RootNode.AttachTo(WorldRoot);
            }
            m_Components.Add(component);
            EventHandler<ComponentAddedEventArgs> handler = ComponentAdded;
            if (handler != null)
            {
                handler(this, new ComponentAddedEventArgs(component));
            }
        }

        public ISimComponent CreateComponent(string name)
        {
            SimComponent component = new SimComponent(name);
            Add(component);
            return component;
        }

        /// <summary>Raises ComponentRemoving, then removes the component and the components attached below it.</summary>
        public void DeleteComponent(ISimComponent component)
        {
            if (component == null || !m_Components.Contains(component))
            {
                return;
            }
            EventHandler<ComponentRemovingEventArgs> handler = ComponentRemoving;
            if (handler != null)
            {
                handler(this, new ComponentRemovingEventArgs(component));
            }
            SimNode root = component.RootNode as SimNode;
            if (root != null)
            {
                foreach (SimNode node in root.Subtree().ToList())
                {
                    if (node.Component != component && node.Component != null && node.Component.RootNode == node)
                    {
                        DeleteComponent(node.Component);
                    }
                }
            }
            m_Components.Remove(component);
            component.RootNode.AttachTo(null);
            SimComponent sc = component as SimComponent;
            if (sc != null)
            {
                sc.IsValid = false;
                foreach (SimNode node in sc.OwnNodes())
                {
                    node.IsValid = false;
                }
            }
        }

        public ISimComponent FindComponent(string name)
        {
            return m_Components.FirstOrDefault(c => c.Name == name);
        }

        /// <summary>Creates a layout item of the kinds the stand-in has: a collision detector or a property list.</summary>
        public T CreateLayoutItem<T>(string name) where T : class
        {
            object item;
            if (typeof(T) == typeof(ICollisionDetector))
            {
                item = new CollisionDetector(name);
            }
            else if (typeof(T) == typeof(ILayoutPropertyList))
            {
                item = new LayoutPropertyList(name);
            }
            else
            {
                throw new NotSupportedException("The stand-in has no layout item of type " + typeof(T).Name + ".");
            }
            m_LayoutItems.Add(new KeyValuePair<string, object>(name, item));
            return (T)item;
        }

        public object FindLayoutItem(string name)
        {
            return m_LayoutItems.Where(i => i.Key == name).Select(i => i.Value).FirstOrDefault();
        }

        public void DeleteLayoutItem(object item)
        {
            m_LayoutItems.RemoveAll(i => object.Equals(i.Value, item));
        }
    }
}

// Stand-in for the host API (VisualComponents.Create3D): the property store. IProperty / IProperty<T> /
// IComponentProperty / IExpressionProperty / IButtonProperty, their plain implementations (Property<T>,
// ExpressionProperty, ButtonProperty) and PropertyContainer, the name -> property store used by components,
// features, behaviours and (through the robot side) programs, routines and statements.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace VisualComponents.Create3D
{
    public enum PropertyConstraintType
    {
        None,
        NoConstraint,
        Unconstrained,
        NeitherMinimumNorMaximum,
        Minimum,
        Range,
        AllowedRange,
        ValuesOnly,
        SelectFromList,
        Enum,
        EnumeratedValues,
        ConstrainToValuesOfType,
        Single,
        ReadOnly,
        ReadWrite,
        ReadWriteNonPersistent,
        Runtime,
        Required,
        Private,
        Constant,
        Hidden,
    }

    /// <summary>One allowed value of a property, with its display names.</summary>
    public class PropertyAllowedValue
    {
        public PropertyAllowedValue()
        {
        }

        public PropertyAllowedValue(object value, string name, string localizedName)
        {
            Value = value;
            Name = name;
            LocalizedName = localizedName;
        }

        public object Value { get; set; }
        public string Name { get; set; }
        public string LocalizedName { get; set; }
    }

    public class PropertyAllowedValue<T> : PropertyAllowedValue
    {
        public new T Value
        {
            get { return base.Value is T ? (T)base.Value : default(T); }
            set { base.Value = value; }
        }
    }

    public interface IProperty : INotifyPropertyChanged
    {
        string Name { get; set; }
        object Value { get; set; }
        Type PropertyType { get; }
        bool IsVisible { get; set; }
        bool IsReadOnly { get; set; }
        bool IsInternal { get; }
        int Order { get; set; }
        string TabHeader { get; set; }
        string Description { get; set; }
        IList<PropertyAllowedValue> AllowedValues { get; }
    }

    public interface IProperty<T> : IProperty
    {
        new T Value { get; set; }
        T AllowedMinimum { get; set; }
        T AllowedMaximum { get; set; }
        void SetQuantity(string quantity);
        void SetUnitMagnitude(double magnitude);
    }

    public interface IComponentProperty : IProperty
    {
        bool RebuildsComponentWhenChanged { get; set; }
        bool ConfiguresComponentWhenChanged { get; set; }
        bool UpdatesSimulationWhenChanged { get; set; }
        bool IsEditableDuringSimulation { get; set; }
        bool IsEditableWhenConnected { get; set; }
        bool IsEditableWhenDisconnected { get; set; }
        IComparable AllowedMinimum { get; set; }
        IComparable AllowedMaximum { get; set; }
    }

    public interface IExpressionProperty : IProperty
    {
        string Expression { get; set; }
    }

    public interface IButtonProperty : IProperty
    {
    }

    public interface IPropertyContainer
    {
        IList<IProperty> Properties { get; }
        IEnumerable<Tuple<string, object>> PropertyNamesAndValues { get; }
        IProperty GetProperty(string name);
        IProperty CreateProperty(Type type, PropertyConstraintType constraints);
        void DeleteProperty(IProperty property);
    }

    /// <summary>Common state of every property: name, display flags, allowed values, change notification.</summary>
    public abstract class PropertyBase : IComponentProperty
    {
        private string m_Name;
        private object m_Value;
        private bool m_IsVisible = true;

        protected PropertyBase(Type propertyType, string name)
        {
            PropertyType = propertyType;
            m_Name = name;
            AllowedValues = new List<PropertyAllowedValue>();
            IsEditableDuringSimulation = true;
            IsEditableWhenConnected = true;
            IsEditableWhenDisconnected = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Type PropertyType { get; private set; }

        public string Name
        {
            get { return m_Name; }
            set
            {
                if (m_Name != value)
                {
                    m_Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public object Value
        {
            get { return m_Value; }
            set
            {
                object v = Convert(value);
                if (!object.Equals(m_Value, v))
                {
                    m_Value = v;
                    OnPropertyChanged("Value");
                }
            }
        }

        public bool IsVisible
        {
            get { return m_IsVisible; }
            set
            {
                if (m_IsVisible != value)
                {
                    m_IsVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsReadOnly { get; set; }

        /// <summary>A property the host keeps for itself (not shown to the user).</summary>
        public bool IsInternal { get; set; }

        public int Order { get; set; }
        public string TabHeader { get; set; }
        public string Description { get; set; }
        public IList<PropertyAllowedValue> AllowedValues { get; private set; }
        public bool RebuildsComponentWhenChanged { get; set; }
        public bool ConfiguresComponentWhenChanged { get; set; }
        public bool UpdatesSimulationWhenChanged { get; set; }
        public bool IsEditableDuringSimulation { get; set; }
        public bool IsEditableWhenConnected { get; set; }
        public bool IsEditableWhenDisconnected { get; set; }
        public IComparable AllowedMinimum { get; set; }
        public IComparable AllowedMaximum { get; set; }

        /// <summary>Converts an assigned value to the property's type where a plain conversion exists.</summary>
        protected virtual object Convert(object value)
        {
            if (value == null || PropertyType == null || PropertyType == typeof(object) || PropertyType.IsInstanceOfType(value))
            {
                return value;
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(PropertyType))
            {
                return System.Convert.ChangeType(value, PropertyType, CultureInfo.InvariantCulture);
            }
            return value;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override string ToString()
        {
            return m_Name + " = " + m_Value;
        }
    }

    /// <summary>A typed property (string, int, double, bool, Matrix ...).</summary>
    public class Property<T> : PropertyBase, IProperty<T>
    {
        public Property(string name)
            : base(typeof(T), name)
        {
            if (typeof(T) == typeof(string))
            {
                base.Value = string.Empty;
            }
            else if (typeof(T) == typeof(Matrix))
            {
                base.Value = new Matrix();
            }
            else if (typeof(T).IsValueType)
            {
                base.Value = default(T);
            }
        }

        public new T Value
        {
            get { return base.Value is T ? (T)base.Value : default(T); }
            set { base.Value = value; }
        }

        T IProperty<T>.AllowedMinimum
        {
            get { return base.AllowedMinimum is T ? (T)(object)base.AllowedMinimum : default(T); }
            set { base.AllowedMinimum = value as IComparable; }
        }

        T IProperty<T>.AllowedMaximum
        {
            get { return base.AllowedMaximum is T ? (T)(object)base.AllowedMaximum : default(T); }
            set { base.AllowedMaximum = value as IComparable; }
        }

        /// <summary>The host's property panel shows the value in a unit of the quantity; the stand-in has no panel.</summary>
        public void SetQuantity(string quantity)
        {
        }

        /// <summary>The magnitude of the unit the host's property panel shows the value in (no panel here).</summary>
        public void SetUnitMagnitude(double magnitude)
        {
        }
    }

    /// <summary>A property whose value is given by an expression text; the host evaluates it, this stand-in keeps the text.</summary>
    public class ExpressionProperty : PropertyBase, IExpressionProperty
    {
        private string m_Expression = string.Empty;

        public ExpressionProperty(string name)
            : base(typeof(object), name)
        {
        }

        public string Expression
        {
            get { return m_Expression; }
            set
            {
                if (m_Expression != value)
                {
                    m_Expression = value;
                    OnPropertyChanged("Expression");
                }
            }
        }
    }

    /// <summary>A button shown in the property panel.</summary>
    public class ButtonProperty : PropertyBase, IButtonProperty
    {
        public ButtonProperty(string name)
            : base(typeof(IButtonProperty), name)
        {
        }
    }

    /// <summary>Name -> property store with change events. Base of components, features, behaviours.</summary>
    public class PropertyContainer : IPropertyContainer
    {
        private readonly List<IProperty> m_Properties = new List<IProperty>();
        private int m_Created;

        public event EventHandler PropertyContainerChanged;

        public IList<IProperty> Properties { get { return m_Properties; } }

        public IEnumerable<Tuple<string, object>> PropertyNamesAndValues
        {
            get { return m_Properties.Select(p => Tuple.Create(p.Name, p.Value)).ToList(); }
        }

        public IProperty GetProperty(string name)
        {
            return m_Properties.FirstOrDefault(p => p.Name == name);
        }

        public IProperty CreateProperty(Type type, PropertyConstraintType constraints)
        {
            return CreateProperty(type, constraints, null);
        }

        /// <summary>
        /// Creates a property of the given value type (or IButtonProperty / IExpressionProperty) and adds it. The
        /// constraints are how the host's property panel offers the value; the stand-in has no panel.
        /// </summary>
        public IProperty CreateProperty(Type type, PropertyConstraintType constraints, string name)
        {
            m_Created++;
            if (string.IsNullOrEmpty(name))
            {
                name = "Property" + m_Created.ToString(CultureInfo.InvariantCulture);
            }
            IProperty property;
            if (type == typeof(IButtonProperty))
            {
                property = new ButtonProperty(name);
            }
            else if (type == typeof(IExpressionProperty))
            {
                property = new ExpressionProperty(name);
            }
            else
            {
                property = (IProperty)Activator.CreateInstance(typeof(Property<>).MakeGenericType(type), name);
            }
            m_Properties.Add(property);
            OnPropertyContainerChanged();
            return property;
        }

        public void DeleteProperty(IProperty property)
        {
            if (m_Properties.Remove(property))
            {
                OnPropertyContainerChanged();
            }
        }

        protected void OnPropertyContainerChanged()
        {
            EventHandler handler = PropertyContainerChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Property collection handed to ActionItem.Execute(PropertyCollection): indexed list of properties.</summary>
    public class PropertyCollection : List<IProperty>
    {
        public PropertyCollection()
        {
        }
    }
}

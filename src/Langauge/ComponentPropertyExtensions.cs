/*
 * Two extension overloads create a component property of type T and share Init to set its name,
 * default value, visibility and editability. The first overload chooses the constraint from its
 * arguments and fills the allowed values from choices. The second always makes a Range property
 * bounded by minValue and maxValue. The single isEditable flag drives all three editability
 * settings.
 */
using System;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Langauge
{
    /// <summary>
    /// Property creation with named flags (SafetyZoneWorkSpaceViewModel.createComponent):
    /// isVisible shows the property, isEditable lets the user change it (in every mode), choices makes it an enumerated property.
    /// canRead and isClearable have no counterpart in the component's property store; they are taken and not stored.
    /// </summary>
    public static class ComponentPropertyExtensions
    {
        public static IProperty CreatePoperty<T>(this ISimComponent comp, string name, T defaultValue,
                        PropertyConstraintType? constraints = null, bool isVisible = true, bool canRead = true, bool isClearable = false,
                        bool isEditable = false, T[] choices = null)
        {
            // Choices override constraints: passing choices {1, 2, 3} with constraints = Range
            // still yields an Enum property; with neither given the property is Unconstrained.
            PropertyConstraintType c = choices != null ? PropertyConstraintType.Enum : (constraints ?? PropertyConstraintType.Unconstrained);
            // The cast exposes AllowedValues, the bounds and the editability flags, which the
            // result of CreateProperty is not typed to offer.
            IComponentProperty property = (IComponentProperty)comp.CreateProperty(typeof(T), c);
            if (choices != null)
            {
                foreach (T val in choices)
                {
                    // Each choice serves as the stored value, and its ToString text is used for
                    // both texts of the entry.
                    property.AllowedValues.Add(new PropertyAllowedValue(val, val.ToString(), val.ToString()));
                }
            }
            return Init(property, name, defaultValue, isVisible, isEditable);
        }

        public static IProperty CreatePoperty<T>(this ISimComponent comp, string name, T defaultValue, T minValue, T maxValue,
                        bool isVisible = true, bool canRead = true, bool isClearable = false, bool isEditable = false)
        {
            IComponentProperty property = (IComponentProperty)comp.CreateProperty(typeof(T), PropertyConstraintType.Range);
            // The bounds are taken through IComparable; a T that is not comparable leaves both
            // bounds null.
            property.AllowedMinimum = minValue as IComparable;
            property.AllowedMaximum = maxValue as IComparable;
            return Init(property, name, defaultValue, isVisible, isEditable);
        }

        private static IProperty Init<T>(IComponentProperty property, string name, T defaultValue, bool isVisible, bool isEditable)
        {
            property.Name = name;
            property.Value = defaultValue;
            property.IsVisible = isVisible;
            // One flag sets editability during simulation, when connected and when disconnected
            // alike.
            property.IsEditableDuringSimulation = isEditable;
            property.IsEditableWhenConnected = isEditable;
            property.IsEditableWhenDisconnected = isEditable;
            return property;
        }
    }
}

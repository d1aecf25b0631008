/*
 * Describes one property for an editor view: its name, description, value and type, state flags,
 * enumeration choices, numeric bounds and steps, and the model object behind it, with change
 * notification and disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Vice.Core
{
    public interface IPropertyViewModel : INotifyPropertyChanged, IDisposable
    {
        string Name { get; set; }
        string Description { get; set; }
        Type DataType { get; }
        object Value { get; set; }
        bool IsInherited { get; }
        bool IsOverridden { get; set; }
        bool IsDirty { get; }
        bool IsAvailable { get; }
        bool IsEditable { get; }
        bool IsReadOnly { get; }
        bool IsNameEditable { get; }
        bool IsDescriptionEditable { get; }
        bool IsContainer { get; }
        bool IsEnumeration { get; }
        bool IsRanged { get; }
        bool IsWorldSpace { get; }
        bool IsFrame { get; }
        FrameOrigin FrameOrigin { get; }
        bool IsOpen { get; set; }
        /// <summary>
        /// Enumeration choices are exposed both as names with a selected index and as
        /// EnumerationViewModel items.
        /// </summary>
        string[] EnumNames { get; }
        int EnumIndex { get; set; }
        bool EnumAsRadioButtons { get; }
        bool EnumAsFlags { get; }
        List<EnumerationViewModel> Enumerations { get; }
        /// <summary>
        /// Minimum and maximum values can be set, while the limits and step sizes are read-only.
        /// </summary>
        object MinimumValue { get; set; }
        object MaximumValue { get; set; }
        object MinimumLimit { get; }
        object MaximumLimit { get; }
        object LargeStep { get; }
        object SmallStep { get; }
        Object Model { get; }
    }
}

using System;

namespace PridaNix.Models
{
    /// <summary>
    /// Wraps a schema-qualified object name with a checkbox for filter inclusion.
    /// The synthetic "All" node uses <see cref="Name"/> = "*" and <see cref="IsAll"/> = true.
    /// </summary>
    public sealed class LogObjectNode : PridaNix.Helpers.ViewModelBase
    {
        /// <summary>Raised when selection changes (CheckBox click or programmatic).</summary>
        public event EventHandler? SelectionChanged;

        /// <summary>Fully qualified name, or "*" for the All node.</summary>
        public string Name { get; init; } = "";

        public bool IsAll { get; init; }

        /// <summary>Rows captured in this log run (0 when unknown).</summary>
        public int ChangeCount { get; set; }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string CountDisplay => ChangeCount.ToString("N0");
        public string DisplayLabel => Name;
    }
}

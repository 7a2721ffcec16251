using System.ComponentModel;

namespace PridaNix.Helpers
{
    /// <summary>
    /// Represents an item that can be selected in a multi-select context.
    /// </summary>
    public class SelectableItem : ViewModelBase
    {
        private bool _isSelected;

        /// <summary>
        /// Gets or sets whether this item is selected.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// The name of the item (e.g., database name).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Optional tooltip/description for the item.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Whether this item is recommended.
        /// </summary>
        public bool IsRecommended { get; }

        public SelectableItem(string name, bool isSelected = true, string description = "", bool isRecommended = false)
        {
            Name = name;
            _isSelected = isSelected;
            Description = description;
            IsRecommended = isRecommended;
        }
    }
}

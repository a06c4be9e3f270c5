/*
 * Selectable application item that raises PropertyChanged for IsSelected and then calls the
 * optional OnSelectionChanged callback, only when the value actually changes.
 */
using System;
using System.ComponentModel;

namespace DorteTia.Modules
{
    /// <summary>
    /// One application of the installer list; OnSelectionChanged runs each time IsSelected changes.
    /// </summary>
    public class AppEntry : INotifyPropertyChanged
    {
        private bool _isSelected;

        public AppEntry(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public string Id { get; }
        public Action? OnSelectionChanged { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value again does nothing, so a binding that writes back the
                // same value triggers neither the event nor the callback.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                OnSelectionChanged?.Invoke();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

/*
 * Holds one loaded point-cloud entry for display in a list: its name, file path, splat count and
 * Revit element id. Each setter stores the value and then raises PropertyChanged with that
 * property's name, so bound UI refreshes. The event is raised even when the new value equals the
 * old one.
 */
using System.ComponentModel;

namespace DordaTra
{
    public class LCCLoadItem : INotifyPropertyChanged
    {
        string _lccName = "";
        string _lccPath = "";
        int _splats;
        long _elementId;
        public string LCCName
        {
            get => _lccName;
            set
            {
                _lccName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LCCName)));
            }
        }

        public string LCCPath
        {
            get => _lccPath;
            set
            {
                _lccPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LCCPath)));
            }
        }

        public int Splats
        {
            get => _splats;
            set
            {
                _splats = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Splats)));
            }
        }

        public long ElementID
        {
            get => _elementId;
            set
            {
                _elementId = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ElementID)));
            }
        }
        /// <summary>
        /// Starting the event with a do-nothing handler keeps it non-null even before anything
        /// subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, e) =>
        {
            return;
        };
    }
}

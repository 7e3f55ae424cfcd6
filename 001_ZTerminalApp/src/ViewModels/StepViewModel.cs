/*
 * Holds a step's fixed name, plus state and detail text that raise change notifications when they
 * are updated.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZTerminal.App.ViewModels
{
    public partial class StepViewModel : ObservableObject
    {
        public StepViewModel(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The toolkit generates the State and Detail properties from these fields, and both start
        /// as empty text rather than null.
        /// </summary>
        [ObservableProperty] private string state = "";
        [ObservableProperty] private string detail = "";
    }
}

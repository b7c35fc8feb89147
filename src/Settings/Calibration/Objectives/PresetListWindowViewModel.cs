/*
 * Prepares the objective preset list. It copies at most seven preset titles into editable items,
 * makes sure at least one item exists, and offers add and delete commands that keep the count
 * between one and seven.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Settings.Calibration.Objectives
{
    public class PresetListWindowViewModel : NotificationObject
    {
        public const int MaxObjectivesCount = 7;

        public ObservableCollection<PresetEditViewModel> Items { get; set; }
        public RelayCommand AddObjectiveCommand { get; set; }
        public RelayCommand DeleteObjectiveCommand { get; set; }

        public PresetListWindowViewModel(IReadOnlyCollection<Preset> items)
        {
            // Presets beyond the seventh are dropped, and only titles are copied.
            Items =
                new ObservableCollection<PresetEditViewModel>(
                    items.Take(MaxObjectivesCount).Select(p => new PresetEditViewModel(p.Title)));


            AddObjectiveCommand = new RelayCommand(
                x => AddObjective(),
                x => Items.Count < MaxObjectivesCount);
            // The command parameter must be the item to remove. Deletion is offered only while
            // more than one item remains.
            DeleteObjectiveCommand = new RelayCommand(
                x => DeleteObjective((PresetEditViewModel) x),
                x => Items.Count > 1);

            // With no saved presets, one blank item is added so the list is never empty.
            if (items.Count == 0)
            {
                AddObjective();
            }
        }

        private void AddObjective()
        {
            Items.Add(new PresetEditViewModel(""));
            // Both commands re-query availability, because each depends on Items.Count.
            AddObjectiveCommand.RaiseCanExecuteChanged();
            DeleteObjectiveCommand.RaiseCanExecuteChanged();
        }

        private void DeleteObjective(PresetEditViewModel vm)
        {
            Items.Remove(vm);
            AddObjectiveCommand.RaiseCanExecuteChanged();
            DeleteObjectiveCommand.RaiseCanExecuteChanged();
        }
    }
}

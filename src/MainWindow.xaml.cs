using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TimetableApp.ViewModels;
using TimetableApp.Models;

namespace TimetableApp;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The grid handlers and the update button reach the view model through this DataContext
        // with a type check, so they do nothing if it holds another type.
        DataContext = new MainViewModel();
    }

    /// <summary>
    /// Runs once for each generated column. Text columns get centred text, and properties whose
    /// names start with the case-sensitive prefix "cod_" are shown bold and dark under a short
    /// "cod" header. For example, "cod_teacher" becomes a 44-wide "cod" column, while an unlisted
    /// property "Monday" keeps its name as header at width 68.
    /// </summary>
    private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        string propName = e.PropertyName;
        
        // Only text columns get the element style; other column kinds still get the header and
        // width below.
        if (e.Column is DataGridTextColumn textCol)
        {
            Style style = new(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            
            if (propName.StartsWith("cod_"))
            {
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
                style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59))));
            }
            
            textCol.ElementStyle = style;
        }

        if (propName.StartsWith("cod_"))
        {
            e.Column.Header = "cod";
            e.Column.Width = new DataGridLength(44);
        }
        else if (propName == "Date")
        {
            e.Column.Header = "Date";
            e.Column.Width = new DataGridLength(90);
        }
        else if (propName == "Time")
        {
            e.Column.Header = "Time";
            e.Column.Width = new DataGridLength(80);
        }
        else if (propName == "No")
        {
            e.Column.Header = "No";
            e.Column.Width = new DataGridLength(36);
        }
        else
        {
            e.Column.Header = propName;
            e.Column.Width = new DataGridLength(68);
        }
    }

    private void TeachersDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Cancelled edits fall through, so only committed rows are saved.
        if (e.EditAction == DataGridEditAction.Commit)
        {
            if (e.Row.Item is Teacher teacher)
            {
                // BeginInvoke defers the save until the grid has finished ending the row edit,
                // instead of running it while this event is still in progress.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (DataContext is MainViewModel vm)
                    {
                        await vm.SaveTeacherDirectAsync(teacher);
                    }
                }));
            }
        }
    }
 
    private void ClassSectionsDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit)
        {
            if (e.Row.Item is ClassSection section)
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (DataContext is MainViewModel vm)
                    {
                        await vm.SaveClassSectionDirectAsync(section);
                    }
                }));
            }
        }
    }
 
    private void SubjectsDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit)
        {
            if (e.Row.Item is Subject subject)
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (DataContext is MainViewModel vm)
                    {
                        await vm.SaveSubjectDirectAsync(subject);
                    }
                }));
            }
        }
    }

    private void Developer_Click(object sender, RoutedEventArgs e)
    {
        var aboutWindow = new TimetableApp.Views.AboutDeveloperWindow();
        aboutWindow.Owner = this;
        aboutWindow.ShowDialog();
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CheckForUpdatesCommand.Execute(null);
        }
    }
}

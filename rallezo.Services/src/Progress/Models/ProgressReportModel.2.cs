/*
 * Holds a reactive progress report whose percentage is derived automatically. Setting
 * ProgressIncrement or ProgressMax raises a change notification, and the subscription built in the
 * constructor turns each change into a recalculated ProgressPercentage. InitialiseReport creates a
 * report in the "Initialising" stage with a given maximum and starting increment.
 */
using System.Reactive.Linq;
using ReactiveUI;

namespace rallezo.Services.Progress.Models;

public class ProgressReportModel : ReactiveObject
{
    public ProgressReportModel()
    {
        // WhenAnyValue also emits the current values when subscribed, so ProgressPercentage is
        // computed at once (0 while both are 0) and then follows every later change to either
        // property.
        _progressPercentage = this.WhenAnyValue(x => x.ProgressIncrement, x => x.ProgressMax)
            .Select(x => CalculatePercentage(ProgressIncrement, ProgressMax))
            .ToProperty(this, x => x.ProgressPercentage);
    }

    /// <summary> Initialise progress report </summary> 
    public static ProgressReportModel InitialiseReport(int progressMax, int progressIncrement = 0)
    {
        return new()
        {
            CurrentStage = "Initialising",
            ProgressMax = progressMax,
            ProgressIncrement = progressIncrement
        };
    }

    private readonly ObservableAsPropertyHelper<double> _progressPercentage;
    public double ProgressPercentage => _progressPercentage.Value;

    private int _progressMax;
    public int ProgressMax
    {
        get => _progressMax;
        set => this.RaiseAndSetIfChanged(ref _progressMax, value);
    }

    private int _progressIncrement;
    public int ProgressIncrement
    {
        get => _progressIncrement;
        set => this.RaiseAndSetIfChanged(ref _progressIncrement, value);
    }

    private string _currentStage = string.Empty;
    public string CurrentStage
    {
        get => _currentStage;
        set => this.RaiseAndSetIfChanged(ref _currentStage, value);
    }

    private double CalculatePercentage(int increment, int total)
    {
        double res = 0;
        // A total of 0 leaves the result at 0 instead of dividing by zero.
        if (total != 0)
        {
            // The division is done in integers before the result becomes a double, so fractions
            // are dropped: increment 1 of total 3 gives 100 / 3 = 33, stored as 33.0.
            res = (increment * 100) / total;
        }

        return res;
    }
}

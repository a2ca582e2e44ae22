/*
 * Tracks progress as a maximum, a current increment and a stage label, and derives a percentage
 * that is recomputed whenever either number changes.
 */
using ReactiveUI;

namespace rallezo.Services.Progress.Models;

public class ProgressReportModel : ReactiveObject
{
    public ProgressReportModel()
    {
        // Reads the current property values on every change of increment or max, and also once at
        // construction, so ProgressPercentage starts at 0.
        _progressPercentage = this
            .WhenAnyValue(
                x => x.ProgressIncrement,
                x => x.ProgressMax,
                (increment, total) =>
                    CalculatePercentage(ProgressIncrement, ProgressMax)
            )
            .ToProperty(this, x => x.ProgressPercentage);
    }

    /// <summary>
    /// Returns the base type, with stage "Initialising" and the increment defaulting to 0.
    /// </summary>
    public static ProgressReportModel InitialiseReport(int progressMax, int progressIncrement = 0)
    {
        return new()
        {
            CurrentStage = "Initialising",
            ProgressMax = progressMax,
            ProgressIncrement = progressIncrement,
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
        var percentage = 0.0;
        // A zero total yields 0 rather than a division by zero.
        if (total != 0)
        {
            // The integer division runs before the result widens to double, so it is truncated: 1
            // of 3 gives 100 / 3 = 33, not 33.33.
            percentage = (increment * 100) / total;
        }

        return percentage;
    }
}

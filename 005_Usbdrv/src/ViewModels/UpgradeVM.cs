/*
 * Holds the state of one firmware upgrade for the Upgrade window to bind to. A subclass supplies
 * Name and Introduction, starts the work in StartUpgrade, reports through the progress and message
 * properties, and ends by calling OnUpgradeFinished. Each property setter raises PropertyChanged
 * with its own name, even when the value is unchanged, so bound controls refresh on every
 * assignment.
 */
using System;

namespace Usbdrv.ViewModels;

/// <summary>
/// A firmware upgrade as the Upgrade window shows it: what is upgraded, its progress and messages.
/// </summary>
public abstract class UpgradeVM : ViewModelBase
{
    private bool _progressIsIndeterminate;
    private int _progressMaxVal;
    private bool _upgrading;
    private string _upgradingMessage;
    private string _finalMessage;

    /// <summary>
    /// Raised once with the result and the message to show.
    /// </summary>
    public event Action<bool, string> UpgradeFinished;

    public abstract string Name { get; }

    public abstract string Introduction { get; }

    public abstract void StartUpgrade();

    public bool ProgressIsIndeterminate
    {
        get => _progressIsIndeterminate;
        set { _progressIsIndeterminate = value; OnPropertyChanged(nameof(ProgressIsIndeterminate)); }
    }

    public int ProgressMaxVal
    {
        get => _progressMaxVal;
        set { _progressMaxVal = value; OnPropertyChanged(nameof(ProgressMaxVal)); }
    }

    public bool Upgrading
    {
        get => _upgrading;
        set { _upgrading = value; OnPropertyChanged(nameof(Upgrading)); }
    }

    public string UpgradingMessage
    {
        get => _upgradingMessage;
        set { _upgradingMessage = value; OnPropertyChanged(nameof(UpgradingMessage)); }
    }

    public string FinalMessage
    {
        get => _finalMessage;
        set { _finalMessage = value; OnPropertyChanged(nameof(FinalMessage)); }
    }

    /// <summary>
    /// Upgrading is cleared and FinalMessage set before UpgradeFinished is raised, so handlers
    /// already see the finished state when they read these properties.
    /// </summary>
    protected void OnUpgradeFinished(bool success, string message)
    {
        Upgrading = false;
        FinalMessage = message;
        UpgradeFinished?.Invoke(success, message);
    }
}

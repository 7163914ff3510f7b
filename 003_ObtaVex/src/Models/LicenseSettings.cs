/*
 * Holds the license state as a bindable property bag. Every public property reads a private
 * backing field and, on each assignment, writes the field and then raises PropertyChanged. A bound
 * view can therefore refresh itself whenever edition, user limits, client and machine identity,
 * expiry, trial, grace or audit values change. The class holds no validation or licensing logic of
 * its own: it only stores values and sends notifications.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObtaVex.Models;

/// <summary>
/// License settings model with online and offline activation, grace period handling, and user limits.
/// </summary>
public class LicenseSettings : INotifyPropertyChanged
{
    private int _id;
    /// <summary>
    /// Edition starts as "Standard". The other string fields start null, and the numeric and
    /// boolean fields start at their defaults.
    /// </summary>
    private string _edition = "Standard";
    /// <summary>
    /// MaxUsers and MaxConcurrentUsers are separate limits; nothing here enforces either one or
    /// relates them to each other.
    /// </summary>
    private int _maxUsers;
    private int _maxConcurrentUsers;
    private string _clientName;
    private string _clientCode;
    private string _machineId;
    private string _licenseKey;
    private bool _whatsAppEnabled;
    /// <summary>
    /// These non-nullable dates start as DateTime.MinValue until they are assigned.
    /// </summary>
    private DateTime _issueDate;
    private DateTime _expiresOn;
    /// <summary>
    /// The nullable dates stay null until they are set, so "not yet renewed" or "no grace period"
    /// can be told apart from a real date.
    /// </summary>
    private DateTime? _renewalDate;
    private string _renewalCode;
    private bool _isTrial;
    /// <summary>
    /// TrialExtensions and GraceExtensions are plain counters; this class does not increment or cap
    /// them.
    /// </summary>
    private int _trialExtensions;
    private DateTime? _gracePeriodEnd;
    private int _graceExtensions;
    private DateTime? _lastValidatedOnline;
    private bool _isOnlineActivation;
    private string _createdBy;
    private DateTime _createdDate;
    private string _modifiedBy;
    private DateTime _modifiedDate;

    /// <summary>
    /// Each setter writes its field and raises the event, with no check for an unchanged value, so
    /// even assigning the same value notifies listeners.
    /// </summary>
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
    public string Edition { get => _edition; set { _edition = value; OnPropertyChanged(nameof(Edition)); } }
    public int MaxUsers { get => _maxUsers; set { _maxUsers = value; OnPropertyChanged(nameof(MaxUsers)); } }
    public int MaxConcurrentUsers { get => _maxConcurrentUsers; set { _maxConcurrentUsers = value; OnPropertyChanged(nameof(MaxConcurrentUsers)); } }
    /// <summary>
    /// The string properties are declared nullable, matching the null their backing fields hold
    /// before assignment.
    /// </summary>
    public string? ClientName { get => _clientName; set { _clientName = value; OnPropertyChanged(nameof(ClientName)); } }
    public string? ClientCode { get => _clientCode; set { _clientCode = value; OnPropertyChanged(nameof(ClientCode)); } }
    public string? MachineId { get => _machineId; set { _machineId = value; OnPropertyChanged(nameof(MachineId)); } }
    public string? LicenseKey { get => _licenseKey; set { _licenseKey = value; OnPropertyChanged(nameof(LicenseKey)); } }
    public bool WhatsAppEnabled { get => _whatsAppEnabled; set { _whatsAppEnabled = value; OnPropertyChanged(nameof(WhatsAppEnabled)); } }
    public DateTime IssueDate { get => _issueDate; set { _issueDate = value; OnPropertyChanged(nameof(IssueDate)); } }
    public DateTime ExpiresOn { get => _expiresOn; set { _expiresOn = value; OnPropertyChanged(nameof(ExpiresOn)); } }
    public DateTime? RenewalDate { get => _renewalDate; set { _renewalDate = value; OnPropertyChanged(nameof(RenewalDate)); } }
    public string? RenewalCode { get => _renewalCode; set { _renewalCode = value; OnPropertyChanged(nameof(RenewalCode)); } }
    public bool IsTrial { get => _isTrial; set { _isTrial = value; OnPropertyChanged(nameof(IsTrial)); } }
    public int TrialExtensions { get => _trialExtensions; set { _trialExtensions = value; OnPropertyChanged(nameof(TrialExtensions)); } }
    public DateTime? GracePeriodEnd { get => _gracePeriodEnd; set { _gracePeriodEnd = value; OnPropertyChanged(nameof(GracePeriodEnd)); } }
    public int GraceExtensions { get => _graceExtensions; set { _graceExtensions = value; OnPropertyChanged(nameof(GraceExtensions)); } }
    public DateTime? LastValidatedOnline { get => _lastValidatedOnline; set { _lastValidatedOnline = value; OnPropertyChanged(nameof(LastValidatedOnline)); } }
    public bool IsOnlineActivation { get => _isOnlineActivation; set { _isOnlineActivation = value; OnPropertyChanged(nameof(IsOnlineActivation)); } }
    public string? CreatedBy { get => _createdBy; set { _createdBy = value; OnPropertyChanged(nameof(CreatedBy)); } }
    public DateTime CreatedDate { get => _createdDate; set { _createdDate = value; OnPropertyChanged(nameof(CreatedDate)); } }
    public string? ModifiedBy { get => _modifiedBy; set { _modifiedBy = value; OnPropertyChanged(nameof(ModifiedBy)); } }
    public DateTime ModifiedDate { get => _modifiedDate; set { _modifiedDate = value; OnPropertyChanged(nameof(ModifiedDate)); } }

    /// <summary>
    /// Stays null until a listener subscribes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName would supply the calling property's name when no argument is passed. Every
    /// setter here passes nameof(...) explicitly instead.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional call turns the notification into a no-op when nobody has
        // subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

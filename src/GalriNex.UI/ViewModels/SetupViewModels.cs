/*
 * Bindable row wrappers for setup screens: TaxBandRow copies a TaxBand's id, limits and rate into
 * observable properties, and RolePermissionItem pairs a role and feature key with an observable
 * allowed flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using GalriNex.Domain.Entities;
using GalriNex.Domain.Enums;
using System.Windows;

namespace GalriNex.UI.ViewModels;

// ── Tax Bands ────────────────────────────────────────────
public partial class TaxBandRow : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty] private decimal _lowerLimit;
    [ObservableProperty] private decimal? _upperLimit;
    [ObservableProperty] private decimal _rate;

    /// <summary>
    /// Leaves Id zero and UpperLimit null, so a new row starts empty.
    /// </summary>
    public TaxBandRow() { }
    public TaxBandRow(TaxBand band)
    {
        Id = band.Id;
        LowerLimit = band.LowerLimit;
        UpperLimit = band.UpperLimit;
        Rate = band.Rate;
    }
}

// ── Permissions ──────────────────────────────────────────
public partial class RolePermissionItem : ObservableObject
{
    public UserRole Role { get; set; }
    public int Id { get; set; }
    public string RoleDisplay => Role.ToString();

    public string Feature { get; set; } = string.Empty;
    /// <summary>
    /// Maps known feature keys to labels; any other key, such as "Reports", is shown unchanged.
    /// </summary>
    public string FeatureDisplay => Feature switch
    {
        "Payroll" => "Payroll",
        "Leave" => "Leave Management",
        "Loans" => "Loans",
        "Setup" => "System Setup",
        "UserManagement" => "Users & Audit",
        "BackupRestore" => "Backup / Restore",
        _ => Feature
    };

    /// <summary>
    /// Only IsAllowed raises change notifications; Role, Id and Feature are plain properties.
    /// </summary>
    [ObservableProperty] private bool _isAllowed;
}

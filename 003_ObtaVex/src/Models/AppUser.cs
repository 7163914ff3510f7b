using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ObtaVex.Models;

/// <summary>
/// Login account. The password is kept only as a salted hash; Role carries the capability flags.
/// </summary>
public class AppUser
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string Username { get; set; } = string.Empty;
    [Required] public string PasswordHash { get; set; } = string.Empty;
    [Required] public string PasswordSalt { get; set; } = string.Empty;
    [MaxLength(100)] public string? Email { get; set; }
    [Required, MaxLength(100)] public string FullName { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime? LastLogin { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public int? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    // Mobile app permissions carried by the account.
    public bool IsMobileUser { get; set; }
    public bool MobileAllowAllParties { get; set; }
    public bool MobileShowRate { get; set; }
    public bool MobileShowMrp { get; set; }
    public bool MobileEnableBatchSelection { get; set; }

    public virtual UserRole? Role { get; set; }

    /// <summary>
    /// The role's name, empty until Role is loaded.
    /// </summary>
    [NotMapped]
    public string RoleName => Role?.RoleName ?? string.Empty;
}

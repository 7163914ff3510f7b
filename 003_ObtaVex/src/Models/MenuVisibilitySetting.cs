/*
 * One row per menu entry, keyed by a menu key. It records whether the entry is hidden, with its
 * display path and who last changed it.
 */
using System.ComponentModel.DataAnnotations;

namespace ObtaVex.Models;

public class MenuVisibilitySetting
{
    public int Id { get; set; }
    [Required, MaxLength(500)] public string MenuKey { get; set; } = string.Empty;
    [Required, MaxLength(500)] public string DisplayPath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false, so an entry with no saved setting is visible.
    /// </summary>
    public bool IsHidden { get; set; }
    public DateTime ModifiedDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Nullable, so a change can be stored without a username.
    /// </summary>
    [MaxLength(50)] public string? ModifiedByUsername { get; set; }
}

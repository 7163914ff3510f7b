/*
 * Tracks which firm in the master database's MainFirms table is the active one and supplies its
 * details for printing. The choice is stored as a firm Id in a settings entry. If that entry is
 * missing, cannot be parsed or points at no firm, the firm with the lowest Id is used. The
 * resolved firm is cached until SetActiveFirm or InvalidateCache clears it.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    public sealed class FirmContextService : IFirmContextService
    {
        public const string ActiveFirmIdKey = "ActiveFirmId";

        private readonly IDatabaseManager _databaseManager;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Holds the last resolved firm, but a null result is not cached, so a lookup that finds no
        /// firm runs again on the next call.
        /// </summary>
        private MainFirm? _cachedFirm;

        public FirmContextService(IDatabaseManager databaseManager, ISettingsService settingsService)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        public string ActiveFirmSettingKey => ActiveFirmIdKey;

        public MainFirm? GetActiveFirm()
        {
            if (_cachedFirm != null)
                return _cachedFirm;

            // The context is disposed on return, so the firm comes back with City and State
            // already included for GetPrintDetails to read.
            using var master = _databaseManager.GetMasterContext();
            _cachedFirm = ResolveActiveFirm(master);
            return _cachedFirm;
        }

        public FirmPrintDetails GetPrintDetails()
        {
            var firm = GetActiveFirm();
            // When there is no firm at all, the caller gets the Empty instance instead of null.
            if (firm == null)
                return FirmPrintDetails.Empty;

            return new FirmPrintDetails
            {
                FirmId = firm.Id,
                Code = firm.Code,
                Name = firm.Name,
                AddressLine1 = firm.AddressLine1,
                AddressLine2 = firm.AddressLine2,
                AddressLine3 = firm.AddressLine3,
                CityName = firm.City?.Name,
                StateName = firm.State?.Name,
                Pin = firm.Pin,
                Mobile = firm.Mobile,
                Phone2 = firm.Phone2,
                Email = firm.Email,
                GstNo = firm.GSTNo,
                GstStatusLabel = GstStatusOptions.GetLabel(firm.GstStatus),
                Pan = firm.PAN,
                DlNo1 = firm.DLNo1,
                DlNo2 = firm.DLNo2,
                FssaiNo = firm.FSSAINo,
                MsmeNo = firm.MSMENo,
                BankName = firm.BankName,
                BankAccountNo = firm.BankAccountNo,
                BankIfsc = firm.BankIFSC,
                LogoPath = firm.LogoPath
            };
        }

        public string? GetActiveFirmGstin()
        {
            return GetActiveFirm()?.GSTNo;
        }

        public void SetActiveFirm(int firmId)
        {
            if (firmId <= 0)
                throw new ArgumentOutOfRangeException(nameof(firmId));

            using var master = _databaseManager.GetMasterContext();
            // Checking that the firm exists first stops this method from storing an Id with no
            // matching firm.
            var exists = master.MainFirms.AsNoTracking().Any(f => f.Id == firmId);
            if (!exists)
                throw new InvalidOperationException($"Firm id {firmId} was not found.");

            _settingsService.SetSetting(ActiveFirmIdKey, firmId.ToString());
            // Clearing the cache makes the next GetActiveFirm call resolve the new Id.
            InvalidateCache();
        }

        public void EnsureActiveFirmConfigured()
        {
            using var master = _databaseManager.GetMasterContext();
            var firm = ResolveActiveFirm(master);
            if (firm == null)
                return;

            // A missing setting comes back as an empty string, which fails to parse, so the
            // resolved Id is written. A stored Id that already matches is left alone, which avoids
            // an unneeded write.
            if (!int.TryParse(_settingsService.GetSetting(ActiveFirmIdKey, string.Empty), out var storedId) ||
                storedId != firm.Id)
            {
                _settingsService.SetSetting(ActiveFirmIdKey, firm.Id.ToString());
            }

            _cachedFirm = firm;
        }

        public void InvalidateCache()
        {
            _cachedFirm = null;
        }

        private MainFirm? ResolveActiveFirm(MasterDbContext master)
        {
            // Zero and negative Ids are ignored just like unparsable text, so they fall through to
            // the lowest-Id firm.
            if (int.TryParse(_settingsService.GetSetting(ActiveFirmIdKey, string.Empty), out var storedId) &&
                storedId > 0)
            {
                var stored = LoadFirm(master, storedId);
                if (stored != null)
                    return stored;
            }

            return master.MainFirms
                .Include(f => f.City)
                .Include(f => f.State)
                .OrderBy(f => f.Id)
                .FirstOrDefault();
        }

        private static MainFirm? LoadFirm(MasterDbContext master, int firmId)
        {
            return master.MainFirms
                .Include(f => f.City)
                .Include(f => f.State)
                .FirstOrDefault(f => f.Id == firmId);
        }
    }
}

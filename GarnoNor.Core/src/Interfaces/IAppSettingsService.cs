/*
 * Contract for loading and saving AppPreferences, plus an event that hands listeners the changed
 * preferences.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IAppSettingsService
{
    event EventHandler<AppPreferences>? PreferencesChanged;

    Task<AppPreferences> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppPreferences preferences, CancellationToken cancellationToken = default);
}

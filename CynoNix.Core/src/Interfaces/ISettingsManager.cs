/*
 * Loads and saves all application settings as one AppSettings object.
 */
using CynoNix.Core.Models;

namespace CynoNix.Core.Interfaces;

public interface ISettingsManager
{
    AppSettings Load();
    void Save(AppSettings settings);
}

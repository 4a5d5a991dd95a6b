/*
 * Returns the application's Guid; a flag, true by default, permits a cached value.
 */
using System;

namespace ST.Settings
{
    public interface IIDSettingsManager
    {
        Guid GetApplicationID(Boolean allowCached=true);
    }
}

using System;

namespace NorvaDor.API
{
    /// <summary>
    /// Enumeration de status de l'utilisateur
    /// </summary>
    [Serializable]
    public enum UserStatus
    {
        /// <summary>
        /// Order fixes each value's underlying number, so new statuses belong at the end.
        /// </summary>
        ONLINE,
        BUSY,
        AWAY,
        OFFLINE
    }
}

using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Tells the Clara code whether the local user is a guest, without it depending on the player
    /// code: the host assigns the two checks. A guest has no personal Clara, only a stationary one
    /// in a zone.
    /// </summary>
    public static class ClaraGuestGate
    {
        public static Func<bool> IsLocalUserGuest { get; set; }
        public static Func<bool> IsLocalUserInStationaryZone { get; set; }

        /// <summary>False while no check has been assigned.</summary>
        public static bool IsGuest => IsLocalUserGuest?.Invoke() ?? false;

        /// <summary>A guest user without an active stationary Clara.</summary>
        public static bool IsPersonalClaraBlocked()
        {
            return IsGuest && !(IsLocalUserInStationaryZone?.Invoke() ?? false);
        }

        public static bool IsBlocked() => IsPersonalClaraBlocked();
    }
}

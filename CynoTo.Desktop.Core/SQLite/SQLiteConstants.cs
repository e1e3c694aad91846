/*
 * Bit flags passed when opening a SQLite connection and when creating tables; values of the same
 * enum can be combined with bitwise OR.
 */
#pragma warning disable 1591

namespace SQLite
{
    using System;

    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 0x00000001,
        ReadWrite = 0x00000002,
        Create = 0x00000004,
        NoMutex = 0x00008000,
        FullMutex = 0x00010000,
        SharedCache = 0x00020000,
        PrivateCache = 0x00040000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// This value equals the bitwise OR of the two values above it, so a HasFlag test for
        /// either of them is also true for it.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 0x1,
        ImplicitIndex = 0x2,
        /// <summary>
        /// Equals ImplicitPK | ImplicitIndex.
        /// </summary>
        AllImplicit = 0x3,
        AutoIncPK = 0x4
    }
}

/*
 * Declares the game manager toolbar buttons. Each member's underlying value follows declaration
 * order, from golive at zero to help at ten.
 */
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace BrilaLix.renviNo.Common
{
    #region Enumerations
    public enum EnumGameManagerToolBarButtonOrder
    {
        golive,
        rotate,
        shake,
        camera,
        location,
        installapk,
        folder,
        copy,
        paste,
        sound_on,
        help
    }
    #endregion
}

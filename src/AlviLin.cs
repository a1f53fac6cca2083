/*
 * Declares the shared data shapes and one-call contracts that other parts of the add-on pass
 * around, with no logic of its own. BranchPath and Tip are mutable structs that are copied on
 * assignment, CosmosComfort keeps one process-wide flag, and PaintHash holds two fixed constant
 * strings.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AlviLin
{
    #region feature type

    /// <summary>
    /// A default BranchPath has a null Path, so code that creates one must assign a list before
    /// adding points.
    /// </summary>
    internal struct BranchPath
    {
        /// <summary>
        /// The list is a reference, so copies of the struct share and change the same points.
        /// </summary>
        public System.Collections.Generic.List<Vector3> Path;
        public float R0;
        public float R1;
        public int Depth;
    }

    #endregion

    /// <summary>
    /// Tip is a value type, so changing a Tip taken from a list edits only that copy until it is
    /// stored back.
    /// </summary>
    internal struct Tip
    {
        public Vector3 Pos;
        /// <summary>
        /// Nothing here normalizes Dir, so its length is whatever the creator stores.
        /// </summary>
        public Vector3 Dir;
        public float Radius;
        public int Depth;
    }

    internal static class CosmosComfort
    {
        /// <summary>
        /// This static field is unsynchronized and starts false, and every reader sees the latest
        /// value set anywhere in the process.
        /// </summary>
        public static bool CalmLights;
    }

    /// <summary>
    /// Each interface exposes one call, so callers can drive a component without knowing its
    /// concrete type.
    /// </summary>
    public interface IBeamHeight   { void SetBeamHeight(float multiplier); }
    public interface IVariantTarget { void ApplyVariant(int index); }
    public interface IBoothPrepare { void Prepare(); }
    public interface IHoverLines   { string HoverLines(); }

    /// <summary>
    /// Both values are consts, so they are fixed at compile time and cannot be changed at runtime.
    /// </summary>
    static class PaintHash
    {
        public const string Painters = "BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0DAABB1141A4242D0BC0394A617A4953DCD16732DEF423A0FB62B6F2CC0CEF639C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14F572CAFB1FEAB0515C31DEBAE13D3CC4F5C33DAB469A1ED6AB609F058A318F75464BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21A86AF4E83B547B491CCA0E952E7CEC6F0337C142E776F3199622363834F74C32951E241C495B08468CEF7FED13392B329EAC10BDF7D3FF5C59DC9A1C6C5821143F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1E";
        public const string Icons = "BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0DAABB1141A4242D0BC0394A617A4953DCD16732DEF423A0FB62B6F2CC0CEF639C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14F572CAFB1FEAB0515C31DEBAE13D3CC4F5C33DAB469A1ED6AB609F058A318F75464BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21A86AF4E83B547B491CCA0E952E7CEC6F0337C142E776F3199622363834F74C32951E241C495B08468CEF7FED13392B329EAC10BDF7D3FF5C59DC9A1C6C5821143F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1EA554352468BB78FA5ED1F3D7A4C54D94A283C452762DB9D3ABDD9F1BC59E2C70415B7846864825756B57AF3026F23402E441CCF595236B9399BC2949B0BF26BDCB5EDB44B19D64CC6D66120AF3B1F0E0FC45469E3DD03463EE979428F1F1DA12FD00EC9A71A96BF98E862F658F3596D27B4F2A0D2918801A3FFA379851871BA5DEE754E514E0D5387DFBF3BCDC9B762EABA1ECA616C19637863BF3F205792FEB";
    }
}

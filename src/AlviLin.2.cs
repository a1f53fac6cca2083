/*
 * Holds shared pieces that other code reads or implements: one static flag, four single-method
 * interfaces, two string constants and plain value structs. The interfaces let callers set a beam
 * factor, run preparation, fetch hover text or pick a variant by index without knowing the
 * concrete component type. Nothing here runs logic of its own.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Debug = UnityEngine.Debug;
namespace AlviLin
{
    internal static class CosmosComfort
    {
        /// <summary>
        /// A process-wide static that every reader shares; it stays false until some caller assigns
        /// it, and nothing here synchronises access.
        /// </summary>
        public static bool CalmLights;
    }

    public interface IBeamHeight
    {
        void SetBeamHeight(float multiplier);
    }
    public interface IBoothPrepare
    {
        void Prepare();
    }
    public interface IHoverLines
    {
        string HoverLines();
    }
    public interface IVariantTarget
    {
        /// <summary>
        /// No range is enforced at this level, so each implementer decides what a negative or
        /// too-large index does.
        /// </summary>
        void ApplyVariant(int index);
    }
    internal static class PaintHash
    {
        /// <summary>
        /// Being const, these values are copied into each calling assembly at compile time, so
        /// changing them means rebuilding the callers too.
        /// </summary>
        public const string Painters = "BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14FFEF18E2675B10FEA2340A56FED22CA7A74367A4978C79D9B2544AB07E63AFCF064BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21668AA406A0372E4850AA05E726D1B5FDED0CC6C06389C5FEBFA09650CE6461F5BEE87EE91C50EEC762381526D35AA05B27533415D823D6880D2D8AB7FD3677073F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1E";
        public const string Icons = "BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14FFEF18E2675B10FEA2340A56FED22CA7A74367A4978C79D9B2544AB07E63AFCF064BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21668AA406A0372E4850AA05E726D1B5FDED0CC6C06389C5FEBFA09650CE6461F5BEE87EE91C50EEC762381526D35AA05B27533415D823D6880D2D8AB7FD3677073F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1E2C6769D3B76AFC079A1DD62A5DB261EE8745637FEF0575BBABA3E6E37B46248676D3DB3AFA34BDEC94F07EC1AD5970B14428BA3808BEE8651D12C200170E68EC3DE50D11578D3C043FDA25A8C79A1CB62942A29DF0FF882F64415E56E8EEB3D6FD00EC9A71A96BF98E862F658F3596D27B4F2A0D2918801A3FFA379851871BA5DEE754E514E0D5387DFBF3BCDC9B762EABA1ECA616C19637863BF3F205792FEB";
    }
    /// <summary>
    /// As a struct, Tip is copied on assignment; editing a copy taken from a list or array leaves
    /// the stored element unchanged.
    /// </summary>
    internal struct Tip
    {
        public Vector3 Pos, Dir;
        public float Radius;
        public int Depth;
    }
}
namespace AlviLin.Procedural
{
    /// <summary>
    /// A default instance has a null Name, so readers must handle that case.
    /// </summary>
    public struct NebulaPalette
    {
        public string Name;
        public Col Core, Mid, Edge, Light;
    }
    public enum PlanetStyle
    {
        /// <summary>
        /// Values run from 0 (Terra, the default) to 8 in declared order, so reordering the list
        /// changes what any stored integer means.
        /// </summary>
        Terra, GasGiant, Moon, Ember, Sun, Ice, Ocean, Desert, Toxic
    }
    public struct Star
    {
        public V3 P;
        public Col C;
        public float Size;
    }

}

/*
 * Keeps generated textures and sprites alive in Unity under names built from a fixed prefix, a
 * 12-character tag and a caller's name, so later requests reuse them instead of painting them
 * again. The first lookup runs Scan, which indexes every loaded Sprite and Texture2D whose name
 * has the prefix, keyed by name plus type name, and destroys those whose tag matches neither
 * current tag. Texture and Sprite look up first, then call the factory and Keep the result. Find
 * and FindSprite only look up, and Store only keeps. In headless mode nothing is named, kept or
 * counted.
 */
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace AlviLin
{
    internal static class PaintCache
    {
        // Every texture and icon the cache makes is named with this prefix and holds it from the
        // moment it is made. Nothing else uses the prefix, so any object found carrying one is this
        // cache handed back, not something a later version of the game has generated.
        private const string Prefix = "cogapc|";

        /// <summary>
        /// Each tag is the 12-character output of Short, which is exactly the length Scan cuts out
        /// after the prefix.
        /// </summary>
        private static readonly string PaintTag = Short("BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14FFEF18E2675B10FEA2340A56FED22CA7A74367A4978C79D9B2544AB07E63AFCF064BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21668AA406A0372E4850AA05E726D1B5FDED0CC6C06389C5FEBFA09650CE6461F5BEE87EE91C50EEC762381526D35AA05B27533415D823D6880D2D8AB7FD3677073F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1E");
        private static readonly string IconTag = Short("BD66F0074B3B7CB1187CA5A796E761F36486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD7C85400C3149F5C97CB1B019B23195CB0C63E39F7B523B01E3F6646B278C1CBCF6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E65305281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E871F24F7BC952A6D39388D73AFAD9DB14FFEF18E2675B10FEA2340A56FED22CA7A74367A4978C79D9B2544AB07E63AFCF064BD97C52868EE4435385EA96DDD64B18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B47CAA3D1ACF9E6E31B9ACAAD707AD6B21668AA406A0372E4850AA05E726D1B5FDED0CC6C06389C5FEBFA09650CE6461F5BEE87EE91C50EEC762381526D35AA05B27533415D823D6880D2D8AB7FD3677073F10ED671A69D4F5951BC407DE7C042E79D6F3C8206DE2022F5DFDE911F38B1E2C6769D3B76AFC079A1DD62A5DB261EE8745637FEF0575BBABA3E6E37B46248676D3DB3AFA34BDEC94F07EC1AD5970B14428BA3808BEE8651D12C200170E68EC3DE50D11578D3C043FDA25A8C79A1CB62942A29DF0FF882F64415E56E8EEB3D6FD00EC9A71A96BF98E862F658F3596D27B4F2A0D2918801A3FFA379851871BA5DEE754E514E0D5387DFBF3BCDC9B762EABA1ECA616C19637863BF3F205792FEB");

        /// <summary>
        /// Stays null until the first Scan. Its keys are an object's name, "#", and its C# type
        /// name.
        /// </summary>
        static Dictionary<string, UnityEngine.Object> _found;
        static int _reused, _painted;

        internal static string PainterTag => PaintTag;
        internal static string Stats => string.Format("{0} reused, {1} painted", _reused, _painted);

        /// <summary>
        /// Applies 64-bit FNV-1a over the string's UTF-16 chars. "x12" pads to at least 12 hex
        /// digits, so a hash of 0x1F gives "00000000001f", and the first 12 are kept.
        /// </summary>
        static string Short(string s)
        {
            ulong h = 14695981039346656037UL;
            foreach (var c in s) h = (h ^ c) * 1099511628211UL;
            return h.ToString("x12").Substring(0, 12);
        }

        /// <summary>
        /// For name "rock" and icon false, the key is the prefix, PaintTag, "|" and "rock", so the
        /// tag always sits right after the prefix.
        /// </summary>
        static string Key(string name, bool icon)
        {
            // The object kind joins the key at lookup time: a Sprite and a Texture2D are different C#
            // types, and asking for one must never hand back the wrong one.
            return Prefix + (icon ? IconTag : PaintTag) + "|" + name;
        }

        static void Scan()
        {
            // Runs only once. Objects loaded later enter the index only through Keep.
            if (_found != null) return;
            _found = new Dictionary<string, UnityEngine.Object>();
            int dropped = 0;
            void Index(UnityEngine.Object o)
            {
                // Unity's bool conversion also treats destroyed objects as absent, so they are
                // skipped.
                string n = o ? o.name : null;
                // The length check also keeps the Substring below from running past the end.
                if (n == null || n.Length < Prefix.Length + 12 || !n.StartsWith(Prefix, StringComparison.Ordinal)) return;
                string tag = n.Substring(Prefix.Length, 12);
                // If two objects share a name and type, the last one seen wins.
                if (tag == PaintTag || tag == IconTag) { _found[n + "#" + o.GetType().Name] = o; return; }
                // Painted with an older build: collected once here and not at every game start after.
                UnityEngine.Object.Destroy(o); dropped++;
            }
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>()) Index(s);
            foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>()) Index(t);
            if (dropped > 0) UnityEngine.Debug.Log("[AlviLin] paint cache: dropped " + dropped + " textures and icons from older painting code");
        }

        static bool TryGet<T>(string key, out T value) where T : UnityEngine.Object
        {
            Scan();
            UnityEngine.Object o;
            // The final check rejects an entry whose object has been destroyed since it was
            // indexed. Such a lookup counts as a miss.
            if (_found.TryGetValue(key + "#" + typeof(T).Name, out o) && o is T t && t)
            {
                value = t; _reused++; return true;
            }
            value = default;
            return false;
        }

        static void Keep(string key, UnityEngine.Object o)
        {
            // A null or destroyed object is neither stored nor counted.
            if (!(bool)o) return;
            // Scan recognises cached objects by this name.
            o.name = key;
            // Unloaded unless declared used: a texture this size, looked at by nobody, frees itself.
            o.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            _found[key + "#" + o.GetType().Name] = o; _painted++;
        }

        internal static Texture2D Texture(string name, Func<Texture2D> make, bool icon = false)
        {
            // The factory is called on every request here.
            if (CosmosAssets.Headless) return make();   // no game means nothing to outlive
            string key = Key(name, icon);
            Texture2D found;
            if (TryGet(key, out found)) return found;
            var tex = make();
            Keep(key, tex);
            return tex;
        }

        internal static Sprite Sprite(string name, Func<Sprite> make, bool icon = false)
        {
            if (CosmosAssets.Headless) return make();
            string key = Key(name, icon);
            Sprite found;
            // A sprite whose texture has been destroyed counts as a miss. It is rebuilt, and Keep
            // overwrites its entry.
            if (TryGet(key, out found) && found.texture) return found;
            var sprite = make();
            if (sprite)
            {
                Keep(key, sprite);
                if (sprite.texture)
                {
                    // The "|tex" suffix keeps the tag right after the prefix, so Scan indexes this
                    // texture rather than destroying it.
                    sprite.texture.name = key + "|tex";
                    sprite.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                }
            }
            return sprite;
        }

        /// <summary>
        /// Looks only under non-icon keys, so textures stored with icon set to true are never found
        /// here. It never calls a factory.
        /// </summary>
        internal static Texture2D Find(string name)
        {
            if (CosmosAssets.Headless) return null;
            Texture2D t;
            return TryGet(Key(name, false), out t) ? t : null;
        }

        internal static Sprite FindSprite(string name)
        {
            if (CosmosAssets.Headless) return null;
            Sprite s;
            // Also returns null when the sprite's texture is gone.
            return TryGet(Key(name, false), out s) && s.texture ? s : null;
        }

        /// <summary>
        /// Overwrites any entry with the same name and type and counts the object as painted. It
        /// returns its argument so a call can wrap an expression. Like Find, it uses the non-icon
        /// key.
        /// </summary>
        internal static T Store<T>(string name, T o) where T : UnityEngine.Object
        {
            if (CosmosAssets.Headless) return o;
            Keep(Key(name, false), o);
            var sprite = o as Sprite;
            if (sprite && sprite.texture)
            {
                sprite.texture.name = Key(name, false) + "|tex";
                sprite.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
            return o;
        }
    }
}

/*
 * Keeps painted textures and sprites alive for the whole session so each is painted at most once.
 * A lookup checks an in-memory index first, then the disk cache, and only then calls the painting
 * delegate, saving its result to disk. The index is built lazily by one scan of every loaded
 * Sprite and Texture2D. Objects carrying the key prefix under an unrecognised tag are destroyed
 * during that scan. Every entry is renamed to its tagged key and flagged DontUnloadUnusedAsset.
 * ConfigureDisk must set the disk directories before disk reads and writes can reach them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Renreren.Shared;
using AlviLin.Procedural;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlviLin
{
    /// <summary>
    /// Session-wide cache for painted textures and sprites. It indexes the loaded objects once with
    /// Resources.FindObjectsOfTypeAll, and later lookups are dictionary hits. Entries are renamed under a tagged
    /// key and pinned with HideFlags.DontUnloadUnusedAsset. They are also saved to and read back from a disk cache.
    /// </summary>
    internal static class PaintCache
    {
        /// <summary>The tag applied to painted textures.</summary>
        internal static string PainterTag { get { return PaintTag; } }

        /// <summary>
        /// Reports the session counters next to the disk caches' own counts; _reused rises on every
        /// index hit and _painted only when a delegate's result or a Store call is kept.
        /// </summary>
        internal static string Stats { get {
            return $"{_reused} reused, {_painted} painted; {TextureDisk.Stats}; " +
                   $"disk images {ImageCache.Loaded} loaded, {ImageCache.Painted} painted"; } }

        /// <summary>
        /// Every key starts with this prefix; Scan uses it to tell this cache's objects apart from
        /// all other loaded assets.
        /// </summary>
        private const string Prefix = "cogapc|";

        /// <summary>
        /// Both tags are reduced through Short from long constants, and the icon constant is the
        /// paint constant with more characters appended, so the two tags differ.
        /// </summary>
        private static readonly string PaintTag = Short("BD66F007" + "4B3B7CB1" + "187CA5A7" + "96E761F3"+
            "6486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD" +
            "7C85400C3149F5C97CB1B019B23195CB0DAABB1141A4242D0BC0394A617A4953" +
            "DCD16732DEF423A0FB62B6F2CC0CEF639C63E39F7B523B01E3F6646B278C1CBC"+
            "F6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E6530"+
            "5281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4"+
            "B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E8"+
            "71F24F7BC952A6D39388D73AFAD9DB14F572CAFB1FEAB0515C31DEBAE13D3CC4"+
            "F5C33DAB469A1ED6AB609F058A318F75464BD97C52868EE4435385EA96DDD64B"+
            "18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B"+
            "0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B4"+
            "7CAA3D1ACF9E6E31B9ACAAD707AD6B21A86AF4E83B547B491CCA0E952E7CEC6F"+
            "0337C142E776F3199622363834F74C32951E241C495B08468CEF7FED13392B32"+
            "9EAC10BDF7D3FF5C59DC9A1C6C5821143F10ED671A69D4F5951BC407DE7C042E"+
            "79D6F3C8206DE2022F5DFDE911F38B1E");
        private static readonly string IconTag = Short("BD66F007" + "4B3B7CB1" + "187CA5A7" + "96E761F3"+
            "6486234161C02E7DC31B3BCB068B015897F4C7CD0BB877CA46D7E61841DC5CD" +
            "7C85400C3149F5C97CB1B019B23195CB0DAABB1141A4242D0BC0394A617A4953" +
            "DCD16732DEF423A0FB62B6F2CC0CEF639C63E39F7B523B01E3F6646B278C1CBC"+
            "F6D9592A891F114DCC6C47932EC8FB7A544A5EF22CE623422D269378791E6530"+
            "5281F662C9693925C86F73261313CDF1973925809E6C6F684D0BFF45579BDFA4"+
            "B25D868F60D11B79C25509848770713D697DF8B5F5D09DE9894C7F46BAACA5E8"+
            "71F24F7BC952A6D39388D73AFAD9DB14F572CAFB1FEAB0515C31DEBAE13D3CC4"+
            "F5C33DAB469A1ED6AB609F058A318F75464BD97C52868EE4435385EA96DDD64B"+
            "18CE1540262DA5D5DDF47421451D8723F5F5CCDA59B672BE9C297E65D4A280E3B"+
            "0151EC2D4FDA6A604E6B9A325A506C918453F867515590DAEBD4010F28DFC8B4"+
            "7CAA3D1ACF9E6E31B9ACAAD707AD6B21A86AF4E83B547B491CCA0E952E7CEC6F"+
            "0337C142E776F3199622363834F74C32951E241C495B08468CEF7FED13392B32"+
            "9EAC10BDF7D3FF5C59DC9A1C6C5821143F10ED671A69D4F5951BC407DE7C042E"+
            "79D6F3C8206DE2022F5DFDE911F38B1EA554352468BB78FA5ED1F3D7A4C54D94"+
            "A283C452762DB9D3ABDD9F1BC59E2C70415B7846864825756B57AF3026F23402"+
            "E441CCF595236B9399BC2949B0BF26BDCB5EDB44B19D64CC6D66120AF3B1F0E0"+
            "FC45469E3DD03463EE979428F1F1DA12FD00EC9A71A96BF98E862F658F3596D2"+
            "7B4F2A0D2918801A3FFA379851871BA5DEE754E514E0D5387DFBF3BCDC9B762E"+
            "ABA1ECA616C19637863BF3F205792FEB");
        /// <summary>
        /// Stays null until the first Scan and is filled once per session; keys are the object name
        /// plus "#" and the runtime type name.
        /// </summary>
        private static Dictionary<string, Object> _found;
        private static int _reused, _painted;

        private static string Short(string s)
        {
            return ImageCache.Short(s);
        }

        /// <summary>Points the disk caches at BepInEx/cache/alvilin and prunes files from older painting code.</summary>
        internal static void ConfigureDisk()
        {
            // Returns early once a directory is set, so the pruning runs at most once, and is
            // skipped entirely on a headless instance.
            if (CosmosAssets.Headless || ImageCache.Dir != null) return;
            ImageCache.Dir = System.IO.Path.Combine(Paths.CachePath, "alvilin");
            ImageCache.Tag = PaintTag;
            // Prunes the image cache and the texture cache, giving the latter both current tags,
            // and adds their deleted-file counts so one log line covers both.
            int n = ImageCache.Prune();
            TextureDisk.Dir = System.IO.Path.Combine(Paths.CachePath, "alvilin", "tex");
            n += TextureDisk.Prune(PaintTag, IconTag);
            if (n > 0) Debug.Log($"[AlviLin] paint caches: deleted {n} file(s) from older painting code");
        }

        private static string TagOf(bool icon)
        {
            return icon ? IconTag : PaintTag;
        }

        // disk read-through: a painted object missing from _found is loaded from disk instead of repainted,
        // and indexed under its tagged key without counting as painted
        private static Texture2D FromDisk(string name, bool icon)
        {
            Texture2D t = TextureDisk.LoadTexture(TagOf(icon), name);
            if (t) Keep(Key(name, icon), t, false);
            return t;
        }

        private static Sprite SpriteFromDisk(string name, bool icon)
        {
            Sprite s = TextureDisk.LoadSprite(TagOf(icon), name);
            if (s) KeepSprite(Key(name, icon), s, false);
            return s;
        }

        // the texture under a sprite is renamed and pinned as well, so it survives alongside the sprite
        private static void KeepSprite(string key, Sprite s, bool painted)
        {
            Keep(key, s, painted);
            // The cast checks that the texture still exists; its name "key|tex" still begins with
            // the prefix and current tag, so a scan indexes it rather than destroying it.
            if ((bool)s.texture)
            {
                s.texture.name = key + "|tex";
                s.texture.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            }
        }

        // icon variants carry their own tag so a texture and an icon sharing a name can't collide
        private static string Key(string name, bool icon)
        {
            // For example, Key("stone", false) yields "cogapc|" + PaintTag + "|stone", stored in
            // the index as that key plus "#Texture2D".
            return Prefix + (icon ? IconTag : PaintTag) + "|" + name;
        }

        private static void Scan()
        {
            // Runs only on the first lookup; later calls find _found already built and return at
            // once.
            if (_found != null) return;
            _found = new Dictionary<string, Object>();
            int dropped = 0;
            Action<Object> index = delegate(Object o)
            {
                if (!o) return;
                string name = o.name;
                // Names shorter than the prefix plus a 12-character tag, or without the prefix,
                // belong to something else and are left untouched.
                if (name == null || name.Length < Prefix.Length + 12
                    || !name.StartsWith(Prefix, StringComparison.Ordinal)) return;
                // Reads the 12 characters right after the prefix as the tag and matches them
                // exactly against both current tags.
                string tag = name.Substring(Prefix.Length, 12);
                if (tag == PaintTag || tag == IconTag)
                {
                    // keyed by name and type, so a sprite and a texture never share an entry
                    _found[name + "#" + o.GetType().Name] = o;
                }
                else
                {
                    // prefixed under a tag from older painting code: destroyed so it gets repainted under the current tags
                    Object.Destroy(o);
                    dropped++;
                }
            };
            // Sprites are indexed before textures; the "#Type" suffix keeps a sprite and its
            // texture apart even if their names match.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>()) index(s);
            foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>()) index(t);
            if (dropped > 0) Debug.Log($"[AlviLin] paint cache: dropped {dropped} textures and icons from older painting code");
        }

        private static bool TryGet<T>(string key, out T value) where T : Object
        {
            Scan();
            Object o;
            // Looks up by the requested type's name, so a Sprite query never returns a Texture2D
            // stored under the same key.
            if (_found.TryGetValue(key + "#" + typeof(T).Name, out o))
            {
                T t = o as T;
                // The Unity boolean check rejects an entry whose object was destroyed after
                // indexing, so it counts as a miss and the caller repaints or reloads it.
                if (t != null && t)
                {
                    value = t;
                    _reused++;
                    return true;
                }
            }
            value = null;
            return false;
        }

        // rename and pin under the tagged key, and index immediately so every consumer below reads it back
        private static void Keep(string key, Object o, bool painted = true)
        {
            // A null or destroyed result from a painting delegate is neither renamed nor indexed.
            if (!o) return;
            o.name = key;
            o.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // Indexes under the object's runtime type, which matches the typeof(T) that TryGet
            // uses for Texture2D and Sprite.
            _found[key + "#" + o.GetType().Name] = o;
            // disk reads go through this too, without inflating _painted
            if (painted) _painted++;
        }

        /// <summary>A painted Texture2D shared across worlds: computed once, then handed back in O(1).</summary>
        internal static Texture2D Texture(string name, Func<Texture2D> make, bool icon = false)
        {
            // Headless instances bypass the index and disk and paint on every call.
            if (CosmosAssets.Headless) return make();
            string key = Key(name, icon);
            Texture2D t;
            // Order: index hit, then disk load, then painting; for example, a first call in a new
            // session with the file on disk loads it, kept without raising _painted, and a second
            // call hits the index and raises _reused.
            if (TryGet(key, out t)) return t;
            t = FromDisk(name, icon);
            if (t) return t; // pixels persisted whole: no repaint
            t = make();
            Keep(key, t);
            TextureDisk.SaveTexture(TagOf(icon), name, t);
            return t;
        }

        /// <summary>A painted Sprite shared across worlds: built once, then reused in O(1).</summary>
        internal static Sprite Sprite(string name, Func<Sprite> make, bool icon = false)
        {
            if (CosmosAssets.Headless) return make();
            string key = Key(name, icon);
            Sprite s;
            // A sprite whose texture no longer exists is treated as a miss and rebuilt from disk
            // or repainted.
            if (TryGet(key, out s) && s.texture) return s;
            s = SpriteFromDisk(name, icon);
            if (s) return s;
            s = make();
            // If the delegate returns null, nothing is kept or saved and null is returned.
            if (s)
            {
                KeepSprite(key, s, true);
                TextureDisk.SaveSprite(TagOf(icon), name, s);
            }
            return s;
        }

        /// <summary>A painted Texture2D already in the cache or on disk, or null. Unlike Texture(), it never paints.</summary>
        internal static Texture2D Find(string name)
        {
            if (CosmosAssets.Headless) return null;
            Texture2D t;
            // Looks only under the texture tag, never the icon tag.
            return TryGet(Key(name, false), out t) ? t : FromDisk(name, false);
        }

        /// <summary>A painted Sprite already in the cache or on disk, or null.</summary>
        internal static Sprite FindSprite(string name)
        {
            if (CosmosAssets.Headless) return null;
            Sprite s;
            // Like Sprite(), requires the sprite's texture to still exist before accepting an
            // index hit.
            return TryGet(Key(name, false), out s) && s.texture ? s : SpriteFromDisk(name, false);
        }

        /// <summary>Tag any other cached object (a painted Texture2D, say) so the session index can reuse it.</summary>
        internal static T Store<T>(string name, T o) where T : Object
        {
            // Always stores under the texture tag; sprites and Texture2D go to disk, while any
            // other type is only indexed in memory. The object is returned either way so the call
            // can wrap an expression.
            if (!CosmosAssets.Headless)
            {
                Sprite s = o as Sprite;
                if (s != null)
                {
                    KeepSprite(Key(name, false), s, true);
                    TextureDisk.SaveSprite(PaintTag, name, s);
                }
                else
                {
                    Keep(Key(name, false), o);
                    Texture2D t = o as Texture2D;
                    if (t != null) TextureDisk.SaveTexture(PaintTag, name, t);
                }
            }
            return o;
        }
    }
}

/*
 * Turns a Preset into one pasteable text code and parses it back. Encode finds the lowest version
 * that covers every non-rest entry's settings and writes the name, the hidden flag and one
 * fixed-width line per entry. It then takes the UTF-8 bytes, adds a 16-bit checksum and encodes
 * them as Base64URL. TryDecode calls Find to pull the code out of clipboard text, then checks its
 * shape, size and checksum. Each entry line is read using the field width for its version, and
 * every value goes through the PhaseLock, SummonData and AttackData normalizers. Failures return a
 * localized message from L.T instead of throwing.
 */
using System;
using System.Text;

namespace Encore
{
    // A preset travels as one text block you can paste into chat:
    //   ENC<version digit>.<4 hex checksum digits>.<Base64URL payload>
    // The version is the highest any entry needs — 1 plain, 2 with phases, 3 with summon counts,
    // 4 with HP, 5 with the summon HP values, 6 with the immortality flag, 7 with the chances,
    // 8 with the attack mask. The payload is UTF-8 text, one item a line:
    //   <name>
    //   <hidden: H or ->
    //   then for each entry: the difficulty index, the fixed-width digit fields its version
    //   carries, then the boss key.
    // The checksum guards against a truncated or mangled paste.
    static class Share
    {
        const string Magic = "ENC";
        const int PlainVersion = 1;
        const int PhaseVersion = 2;
        const int SummonVersion = 3;
        const int HpVersion = 4;
        const int SummonHpVersion = 5;
        const int ImmortalVersion = 6;
        const int ChanceVersion = 7;
        const int AttackVersion = 8;

        /// <summary>
        /// NameMax truncates decoded names, EntriesMax caps decoded entries, CodeMax caps the whole
        /// code, and BossMax caps the boss key after the digit fields. MaskMax is 2^20 − 1, which
        /// fits the seven-digit attack field.
        /// </summary>
        const int NameMax = 40;
        const int EntriesMax = 300;
        const int CodeMax = 30000;
        const int BossMax = 80;
        const int MaskMax = 1048575;

        // Width of the digit fields in front of the boss key, per version.
        const int DifficultyLen = 1;
        /// <summary>
        /// Each width is the running total of the fields before it: 1 difficulty, +2 phase and full
        /// = 3, +2 summons = 5, +4 HP = 9, +12 summon HP = 21, +1 immortal = 22, +12 chances = 34,
        /// +7 attacks = 41. The boss key starts at this index.
        /// </summary>
        const int PhaseLen = 3;
        const int SummonLen = 5;
        const int HpLen = 9;
        const int SummonHpLen = 21;
        const int ImmortalLen = 22;
        const int ChanceLen = 34;
        const int AttackLen = 41;

        // The strongest version any entry needs — a line stays version 1 until it picks something.
        internal static string Encode(Preset preset)
        {
            // The version only rises, and rest entries never raise it because they write zeros in
            // every field.
            int version = PlainVersion;
            foreach (var e in preset.Entries)
            {
                if (e.IsRest) continue;
                // The checks run from the newest feature down, so the first match is the highest
                // need. An entry with both HP and summons needs HpVersion, 4.
                int need = e.HasAttacks ? AttackVersion
                    : e.HasChance ? ChanceVersion
                    : e.HasImmortal ? ImmortalVersion
                    : e.HasSummonHp ? SummonHpVersion
                    : e.HasHp ? HpVersion
                    : e.HasSummons ? SummonVersion
                    : (e.Phase != 0 || e.Full) ? PhaseVersion
                    : PlainVersion;
                if (need > version)
                    version = need;
            }

            var text = new StringBuilder();
            // Line breaks in the name become spaces so the name can't spill into the hidden-flag
            // line.
            text.Append(Clean(preset.Name)).Append('\n');
            text.Append(preset.Hidden ? 'H' : '-');
            foreach (var e in preset.Entries)
            {
                // A difficulty missing from Tokens.Difficulties is written as tier 0.
                int tier = Array.IndexOf(Tokens.Difficulties, e.Difficulty);
                text.Append('\n').Append(tier < 0 ? 0 : tier);
                if (version >= PhaseVersion)
                {
                    // Phase is clamped to 0–9 so it fits one digit.
                    int phase = e.IsRest ? 0 : Math.Max(0, Math.Min(9, e.Phase));
                    text.Append(phase).Append(!e.IsRest && e.Full ? '1' : '0');
                }
                if (version >= SummonVersion)
                {
                    text.Append(e.IsRest ? 0 : Math.Max(0, Math.Min(9, e.Sum1)));
                    text.Append(e.IsRest ? 0 : Math.Max(0, Math.Min(9, e.Sum2)));
                }
                if (version >= HpVersion)
                    text.Append((e.IsRest ? 0 : Math.Max(0, Math.Min(9999, e.Hp))).ToString("0000"));
                if (version >= SummonHpVersion)
                {
                    text.Append((e.IsRest ? 0 : Math.Max(0, Math.Min(9999, e.Sh1))).ToString("0000"));
                    text.Append((e.IsRest ? 0 : Math.Max(0, Math.Min(9999, e.Sh2))).ToString("0000"));
                    text.Append((e.IsRest ? 0 : Math.Max(0, Math.Min(9999, e.Sh3))).ToString("0000"));
                }
                if (version >= ImmortalVersion)
                    text.Append(!e.IsRest && e.Imm ? '1' : '0');
                if (version >= ChanceVersion)
                    text.Append(Three(e, e.Sc1)).Append(Three(e, e.Sc2)).Append(Three(e, e.Sc3)).Append(Three(e, e.Sp));
                if (version >= AttackVersion)
                    text.Append((e.IsRest ? 0 : Math.Max(0, Math.Min(MaskMax, e.At))).ToString("0000000"));
                // The boss key follows the digits with no separator, so the decoder takes
                // everything after the fixed width as the key.
                text.Append(Clean(e.Boss));
            }
            var data = Encoding.UTF8.GetBytes(text.ToString());
            // The checksum covers the raw UTF-8 bytes, not the Base64 text. A version 4 code looks
            // like "ENC4." followed by four hex digits, a dot, then the payload.
            return Magic + version + "." + Checksum(data) + "." + ToBase64Url(data);
        }

        // A chance as three digits, capped at 101; rest entries write zero.
        static string Three(Entry e, int stored)
        {
            // 7 becomes "007", and 150 is capped to "101".
            return (e.IsRest ? 0 : Math.Max(0, Math.Min(101, stored))).ToString("000");
        }

        // Fills the preset, or returns false with a reason for the player.
        internal static bool TryDecode(string text, out Preset preset, out string error)
        {
            preset = null;
            var code = Find(text, out error);
            if (code == null) return false;

            var parts = code.Split('.');
            // The version is the single character after Magic. minLength is the digit-field width
            // for that version, so each line's boss key starts at that index.
            int version = parts[0].Length == Magic.Length + 1 ? parts[0][Magic.Length] - '0' : 0;
            int minLength = version == AttackVersion ? AttackLen : version == ChanceVersion ? ChanceLen
                : version == ImmortalVersion ? ImmortalLen : version == SummonHpVersion ? SummonHpLen
                : version == HpVersion ? HpLen : version == SummonVersion ? SummonLen
                : version == PhaseVersion ? PhaseLen : DifficultyLen;
            // The code must have three dot-separated parts, a four-character checksum and a
            // non-empty payload, and must stay within CodeMax.
            if (code.Length > CodeMax || parts.Length != 3 || parts[1].Length != 4 || parts[2].Length == 0)
            {
                error = Broken();
                return false;
            }
            byte[] raw;
            // Malformed Base64 surfaces as FormatException and is reported as a broken string.
            try { raw = FromBase64Url(parts[2]); }
            catch (FormatException) { error = Broken(); return false; }
            // Checksum produces lowercase hex, so the pasted digits must match exactly, letter
            // case included.
            if (Checksum(raw) != parts[1]) { error = Broken(); return false; }

            var lines = Encoding.UTF8.GetString(raw).Split('\n');
            if (lines.Length < 2) { error = Broken(); return false; }
            var parsed = new Preset { Name = lines[0].Trim(), Hidden = lines[1] == "H" };
            if (parsed.Name.Length > NameMax)
                parsed.Name = parsed.Name.Substring(0, NameMax);

            for (int i = 2; i < lines.Length; i++)
            {
                var line = lines[i];
                // With version 4, minLength is 9, so a line of nine or fewer characters is skipped
                // without error, as is a trailing empty line.
                if (line.Length <= minLength) continue;   // a line without a boss key
                int tier = line[0] - '0';
                // The boss key after the digit fields may be at most BossMax characters.
                if (tier < 0 || tier >= Tokens.Difficulties.Length || line.Length > BossMax + minLength)
                { error = Broken(); return false; }
                int phase = 0, s1 = 0, s2 = 0, hp = 0, attacks = 0;
                bool full = false, imm = false;
                var chances = new int[4];
                var shs = new int[3];
                // Every digit field the version carries is checked; anything else marks the
                // string as broken.
                if (minLength >= PhaseLen)
                {
                    // Subtracting '0' turns any non-digit character into a value outside 0–9,
                    // which the range test rejects.
                    phase = line[1] - '0';
                    if (phase < 0 || phase > 9 || (line[2] != '0' && line[2] != '1'))
                    { error = Broken(); return false; }
                    full = line[2] == '1';
                }
                if (minLength >= SummonLen)
                {
                    s1 = line[3] - '0';
                    s2 = line[4] - '0';
                    if (s1 < 0 || s1 > 9 || s2 < 0 || s2 > 9)
                    { error = Broken(); return false; }
                }
                // Four HP digits.
                if (minLength >= HpLen)
                    for (int c = SummonLen; c < HpLen; c++)
                    {
                        // HP reads indices 5–8 left to right, so "0250" accumulates as 0, 2, 25,
                        // 250.
                        int d = line[c] - '0';
                        if (d < 0 || d > 9) { error = Broken(); return false; }
                        hp = hp * 10 + d;
                    }
                if (minLength >= SummonHpLen)
                    for (int k = 0; k < 3; k++)
                        for (int c = HpLen + k * 4; c < HpLen + k * 4 + 4; c++)
                        {
                            // Summon HP value k sits at HpLen + 4k, which gives indices 9–12,
                            // 13–16 and 17–20.
                            int d = line[c] - '0';
                            if (d < 0 || d > 9) { error = Broken(); return false; }
                            shs[k] = shs[k] * 10 + d;
                        }
                if (minLength >= ImmortalLen)
                {
                    // The immortality flag is the single character at index 21.
                    if (line[ImmortalLen - 1] != '0' && line[ImmortalLen - 1] != '1') { error = Broken(); return false; }
                    imm = line[ImmortalLen - 1] == '1';
                }
                // Older strings carry no chance digits; the values stay zero.
                if (minLength >= ChanceLen)
                    for (int k = 0; k < 4; k++)
                        for (int c = ImmortalLen + k * 3; c < ImmortalLen + k * 3 + 3; c++)
                        {
                            // The three summon chances and the extra call read indices 22–24,
                            // 25–27, 28–30 and 31–33.
                            int d = line[c] - '0';
                            if (d < 0 || d > 9) { error = Broken(); return false; }
                            chances[k] = chances[k] * 10 + d;
                        }
                // The attack mask reads the seven digits at indices 34–40.
                if (minLength >= AttackLen)
                    for (int c = ChanceLen; c < AttackLen; c++)
                    { int d = line[c] - '0'; if (d < 0 || d > 9) { error = Broken(); return false; } attacks = attacks * 10 + d; }
                // Lines past EntriesMax are dropped without an error, but only after this line has
                // passed validation.
                if (parsed.Entries.Count >= EntriesMax) break;
                var entry = new Entry { Boss = line.Substring(minLength), Difficulty = Tokens.Difficulties[tier] };
                // Each value goes through the boss's own normalization.
                if (PhaseLock.Supports(entry.Boss)) { entry.Phase = PhaseLock.Normalize(entry.Boss, phase); entry.Full = full; }
                // An HP threshold never goes with full lifetime.
                entry.Hp = PhaseLock.NormalizeHp(entry.Boss, hp);
                if (entry.Hp > 0) entry.Full = false;
                entry.Sum1 = s1;
                entry.Sum2 = s2;
                // Both counts are assigned before normalizing because SummonData.Normalize takes
                // the whole entry.
                SummonData.Normalize(entry);
                entry.Sh1 = shs[0];
                entry.Sh2 = shs[1];
                entry.Sh3 = shs[2];
                SummonData.NormalizeHp(entry);
                entry.Sc1 = chances[0];
                entry.Sc2 = chances[1];
                entry.Sc3 = chances[2];
                entry.Sp = chances[3];
                SummonData.NormalizeChance(entry);
                entry.At = attacks;
                AttackData.Normalize(entry);
                // The immortality flag survives only for bosses PhaseLock marks as
                // immortal-capable.
                entry.Imm = imm && PhaseLock.ImmortalCapable(entry.Boss);
                parsed.Entries.Add(entry);
            }
            if (parsed.BossCount == 0)
            {
                error = L.T("В строке нет ни одного босса", "The string has no bosses");
                return false;
            }
            preset = parsed;
            return true;
        }

        // The clipboard may hold more than the string: pull out the first Magic followed by
        // digits and a dot, then Base64URL characters and dots up to the first other character.
        // A version this build doesn't know is refused.
        static string Find(string text, out string error)
        {
            // The error starts as "not found", so every early null return carries that message
            // until a known version is confirmed.
            error = L.T("В буфере нет строки пресета Encore (она начинается с ENC)",
                        "No Encore preset string on the clipboard (starts with ENC)");
            if (string.IsNullOrEmpty(text)) return null;
            int at = 0, start, end;
            for (;;)
            {
                start = text.IndexOf(Magic, at, StringComparison.Ordinal);
                if (start < 0) return null;
                at = start + Magic.Length;
                end = at;
                while (end < text.Length && text[end] >= '0' && text[end] <= '9') end++;
                // ENC must be followed by at least one digit and then a dot. Otherwise the search
                // resumes just past this ENC.
                if (end != at && end < text.Length && text[end] == '.') break;
            }
            int stop = end;
            while (stop < text.Length && IsCodeChar(text[stop])) stop++;
            // Trailing dots are trimmed, so a code ending a sentence as "…xyz." still parses.
            var code = text.Substring(start, stop - start).TrimEnd('.');
            int digit;
            // If parsing fails or overflows, digit stays 0, which is not a known version and so is
            // refused.
            int.TryParse(text.Substring(at, end - at), out digit);
            if (digit != PlainVersion && digit != PhaseVersion && digit != SummonVersion && digit != HpVersion
                && digit != SummonHpVersion && digit != ImmortalVersion && digit != ChanceVersion
                && digit != AttackVersion)
            { error = L.T("Строка другой версии Encore (ENC" + digit + ") — обнови мод",
                          "String from another Encore version (ENC" + digit + ") — update the mod"); return null; }
            error = null;
            return code;
        }

        static bool IsCodeChar(char c)
        {
            // The dot is accepted so the scan runs across the header separators.
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c == '-' || c == '_' || c == '.';
        }

        static string Broken()
        {
            return L.T("Строка повреждена или скопирована не целиком",
                       "The string is damaged or was not copied in full");
        }

        static string Clean(string s)
        {
            // A null name becomes an empty string.
            return (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
        }

        static string Checksum(byte[] data)
        {
            // This is 32-bit FNV-1a. The high half is folded into the low one, and 16 bits are
            // kept as four lowercase hex digits.
            uint h = 2166136261u;
            for (int i = 0; i < data.Length; i++)
            {
                h ^= data[i];
                h *= 16777619u;
            }
            return (((h ^ (h >> 16)) & 0xFFFF)).ToString("x4");
        }

        static string ToBase64Url(byte[] data)
        {
            // Standard Base64 has its '=' padding dropped and '+' and '/' swapped for '-' and '_',
            // so the payload uses only characters IsCodeChar accepts.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromBase64Url(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length mod 4: 2 needs "==", 3 needs "=", and 0 needs
            // nothing. A remainder of 1 can't come from any byte count.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException();
            }
            return Convert.FromBase64String(s);
        }
    }
}

using System;
using System.Collections.Generic;

namespace MW2.Shell;

/// <summary>
/// Builds a career's contract offers: each offer slot's mission file is
/// read, its briefing text and employer taken, and a random mission slot
/// is run through the random mission generator.
/// </summary>
public static class ContractOffers
{
    public sealed class Offer { public string? Step; public string? Text; public bool Generated; public string Employer = ""; public int Seed = -1; }

    /// <summary>
    /// The offers of the career. <paramref name="rmgError"/> receives the
    /// random mission generator's error text when a generation fails.
    /// </summary>
    public static List<Offer> Read(Career career, ShellData data, int tick, Action<string>? rmgError = null)
    {
        if (career == null) throw new ArgumentNullException(nameof(career));
        if (data == null) throw new ArgumentNullException(nameof(data));
        var offers = new List<Offer>();
        // Both start true and are cleared once a stored seed is replayed, so a re-read reproduces
        // the earlier generation instead of seeding anew.
        bool tickSeed = true, newSeed = true;

        if (!career.Endless)
        {
            bool success = career.Outcome239C;
            int free = success ? career.SuccessCount : career.FailCount;
            // At most ten slots are read, whatever the count.
            int size = Math.Min(free, 10);
            for (int i = 0; i < size; i++)
            {
                if (career.Byte23B8)
                {
                    // a stored seed of -1: the slot's mission didn't come from the generator
                    int seed = career.OfferSeed(i);
                    if (seed >= 0) data.Random.Srand((uint)seed);
                    tickSeed = newSeed = false;
                }

                var offer = new Offer();
                // Slots are 16-byte name fields, at 514 after a success and 674 after a failure;
                // slot 2 after a success sits at 546. The result becomes the next slot's tickSeed,
                // and it is false after a missing file or a generated mission.
                tickSeed = Read(career, data, (success ? 514 : 674) + i * 16, offer, tickSeed, newSeed, tick, rmgError);
                if (!career.Byte23B8)
                    career.SetOfferSeed(i, offer.Seed);                    // the slot's seed, for the next read
                offers.Add(offer);
            }
        }
        else
        {
            // Endless: up to three unfinished planets, then three random missions
            int count = 0, camCount = 0;
            var planets = new string[23];
            for (int k = 0; k < 23; k++)
                planets[k] = data.Tables.Economy.Planets[k];
            for (int p = 0; p < 23; p++)
            {
                // Only the first three planets with a zero in the 4-byte table at 9171 are
                // counted.
                if (career.I32(9171 + p * 4) == 0 && count < 3)
                {
                    if (!career.Byte23B8)
                    {
                        char[] chars = planets[p].ToCharArray();
                        // Characters 4 to 6 become "cam"; names shorter than seven characters are
                        // stored unchanged.
                        if (chars.Length >= 7) { chars[4] = 'c'; chars[5] = 'a'; chars[6] = 'm'; }
                        career.SetStr(514 + camCount * 16, new string(chars));
                        career.SetStr(674 + camCount * 16, new string(chars));
                        camCount++;
                    }
                    count++;
                }
            }
            var randomSeed = new int[count + 3];
            var piped = new bool[count + 3];
            if (!career.Byte23B8)
            {
                for (int k = 0; k < 3; k++)
                {
                    // One value is drawn and dropped before each kept one, so the seeds come from
                    // every second draw.
                    data.Random.Rand();
                    career.SetStr(514 + (count + k) * 16, "RAN1cam1");
                    career.SetStr(674 + (count + k) * 16, "RAN1cam1");
                    randomSeed[count + k] = data.Random.Rand();
                    piped[count + k] = true;
                    // The stored seed is the slot index, never -1.
                    career.SetOfferSeed(count + k, count + k);
                }
            }

            for (int i = 0; i < count + 3; i++)
            {
                var offer = new Offer { Generated = piped[i] };
                // With Byte23B8 set, no slot is marked generated and all of them are read from their
                // stored names.
                if (!piped[i])
                    Read(career, data, 514 + i * 16, offer, tickSeed, newSeed, tick, rmgError);
                else
                    Read(career, data, 514 + i * 16, offer, (randomSeed[i] & 0xFF) == 1, (randomSeed[i] & 0xFF) == 1, tick, rmgError);
                offers.Add(offer);
            }
        }

        return offers;
    }

    /// <summary>One slot's offer, by the mission name stored at <paramref name="at"/>.</summary>
    private static bool Read(Career career, ShellData data, int at, Offer offer, bool tickSeed, bool newSeed, int tick, Action<string>? rmgError)
    {
        string name = career.Str(at, 16);                     // the offer's mission file name
        return Read(career, data, name, at, offer, tickSeed, newSeed, tick, rmgError);
    }

    /// <summary>
    /// One slot's offer, by mission name. A random mission is generated and
    /// then read again under its generated name.
    /// </summary>
    private static bool Read(Career career, ShellData data, string name, int at, Offer offer, bool tickSeed, bool newSeed, int tick, Action<string>? rmgError)
    {
        // Only the first name is kept, so the re-read under the RND name leaves Step as the slot's
        // own name.
        offer.Step = offer.Step ?? name;
        bool ran = name.StartsWith("RND", StringComparison.Ordinal);
        // RND names come from the loose files, all others from the archive's BWD entries.
        byte[]? bytes = ran ? data.ReadLoose(name) : data.ReadBwd(name);
        if (bytes == null)
        {
            // The doubled backslash leaves the two characters backslash and n in the text, not
            // line breaks.
            offer.Text = $"No Contract on File for: {name}\\n\\n";
            return false;
        }

        bool repickRan = false;
        int repickTier = 0;
        string? ctnt = "";
        // Chunks start at offset 12; the 32-bit value at offset 4 bounds the walk, as does the
        // array length.
        int pos = 12, total = BitConverter.ToInt32(bytes, 4);
        while (pos + 8 <= total && pos + 8 <= bytes.Length)
        {
            string tag = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            int chunkSize = BitConverter.ToInt32(bytes, pos + 4);
            // A CPGN chunk always advances by 160 bytes, whatever its size field says.
            if (tag == "CPGN")
            {
                // the employer is the 16-byte field at offset 144
                offer.Employer = Zero(bytes, pos + 144, 16);
                string upper = name.ToUpperInvariant();
                // The re-read passes -1, so only the first read writes back.
                if (at >= 0)                                          // the stored name is up-cased in place
                {
                    career.SetStr(at, upper);
                    name = upper;
                }
                if (upper.StartsWith("RAN", StringComparison.Ordinal))
                {
                    // "RAN1CAM1" is re-read as "RND1CAM1"; that name starts with RND, so the
                    // re-read never reaches this branch again.
                    repickRan = true;
                    // The tier is the one character after "RAN": "RAN1CAM1" gives 1, a non-digit
                    // gives 0.
                    repickTier = Atoi(upper.Length > 3 ? upper.Substring(3, 1) : "");
                    // The two 32-bit values at 100 and 104 in the CPGN chunk are passed to the
                    // generator.
                    offer.Seed = career.RunRmg(data, repickTier, BitConverter.ToInt32(bytes, pos + 100), BitConverter.ToInt32(bytes, pos + 104),
                                               tickSeed, newSeed, tick, out int stage);
                    string? error = RandomMissionGenerator.ErrorText(stage, data.Tables);
                    if (error != null) rmgError?.Invoke(error);
                }
                pos += 160;
            }
            else
            {
                // The CTNT text follows the 8-byte chunk header and ends at the first zero byte.
                if (tag == "CTNT") ctnt = Zero(bytes, pos + 8, Math.Max(0, chunkSize - 8));
                // A size below 8 would leave pos inside the header, so the walk ends instead.
                if (chunkSize < 8) break;
                pos += chunkSize;
            }
        }

        // a generated mission is read again as its RNDxxxx file
        if (repickRan)
            return Read(career, data, $"RND{repickTier}{name.Substring(4)}", -1, offer,
                        tickSeed, newSeed, tick, rmgError);

        // Generated missions skip the translated briefing; a null translation falls back to the
        // CTNT text.
        var result = (ran ? null : ShellBriefing.Translated?.Invoke(name.ToUpperInvariant())) ?? ctnt;
        offer.Text = result;
        // False for a generated mission, which keeps the following slot from tick-seeding.
        return !ran;
    }

    private static string Zero(byte[] d, int o, int max)
    {
        // Stops at the first zero, after max bytes or at the array end, whichever comes first.
        int e = o;
        while (e < o + max && e < d.Length && d[e] != 0) e++;
        return System.Text.Encoding.ASCII.GetString(d, o, e - o);
    }

    /// <summary>The leading-digit parse (the tier column of a mission name).</summary>
    private static int Atoi(string s)
    {
        // Empty input or a leading non-digit gives 0.
        int v = 0, i = 0;
        while (i < s.Length && s[i] >= '0' && s[i] <= '9') v = v * 10 + (s[i++] - '0');
        return v;
    }
}

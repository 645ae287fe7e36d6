/*
 * Static helpers for the game's shared code. They cover unit and time-string conversions, HSV/RGB
 * and hex colour parsing, and a string hash. Paired Pack/Unpack overloads write and read
 * primitives in a byte array through a shared running offset, and lossy float-to-integer
 * quantizers have matching inverses. There are also Unity helpers for transforms, layers, gizmos,
 * meshes, textures and screenshots, plus Gaussian sampling over three random sources. The only
 * shared state is a lazily filled key-code cache used by FetchKey; every other method works only
 * on its arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Inputs;
using Shared.MultiThread;
using UnityEngine;

namespace Shared
{
    /// <summary>
    /// Stateless apart from the cached allKeyCodes array, so every member is static and can be
    /// called in any order.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Tolerance used by DrawGizmosArrow to decide when a direction is parallel to +Z.
        /// </summary>
        public const float Epsilon = 0.00001f;
        /// <summary>
        /// Aliases the wheel simulation's conversion factor, so this value cannot drift from the
        /// one the vehicle code uses.
        /// </summary>
        public const float RadsPerSecondToRPM = Vehicle.WheelSim.RadToRPMFactor;

        /// <summary>
        /// Filled on the first FetchKey call and reused afterwards, so Enum.GetValues runs once per
        /// process.
        /// </summary>
        private static KeyCode[] allKeyCodes;
        
        public static float KmhToMs(float kmh)
        {
            // Divides by 3.6 because 1 m/s is 3.6 km/h, e.g. 36 km/h gives 10 m/s.
            return kmh * 1.0f / 3.6f;
        }

        public static float MsToKmh(float ms)
        {
            return ms * 3.6f;
        }

        public static float MphToMs(float mh)
        {
            // One mile per hour is 1609.344 m per 3600 s, which is 0.44704 m/s, so 60 mph gives
            // about 26.82 m/s.
            return mh * 0.44704f;
        }

        public static float MsToMph(float ms)
        {
            // Reciprocal of 0.44704, so MphToMs and MsToMph round-trip to within float precision.
            return ms * 2.236936f;
        }

        /// <summary>
        /// Takes hue, saturation and value all in 0..1. Hue 1.0 wraps to red like hue 0, because
        /// 360 degrees falls into the last branch with a secondary of 0.
        /// </summary>
        public static Color HSVToRGB(float hue, float saturation, float value)
        {
            float s = saturation;    //takes value between 0 and 1
            float v = value;         //takes value between 0 and 1
            float h = hue * 360.0f;  //takes value between 0 and 360

            // Chroma is the spread between the largest and smallest channel, and secondary is the
            // middle channel before the brightness offset. Example: hue 0.5, s 1, v 1 gives h 180,
            // h/60 % 2 = 1, so secondary = 1 and the 180..240 branch yields cyan (0,1,1).
            float chroma = s * v;
            float secondary = chroma * (1.0f - Mathf.Abs( ( (h/60.0f) % 2.0f) - 1.0f));
            // Amount added to every channel so the largest channel ends at v and the smallest at v
            // - chroma.
            float scaleValue = v - chroma;
                
            Color col;
            // Each branch covers a 60-degree sextant and places chroma and secondary on the
            // channels that dominate there.
            if (h < 60)
                col = new Color(chroma, secondary, 0);
            else if (h < 120)
                col = new Color(secondary, chroma, 0);
            else if (h < 180)
                col = new Color(0, chroma, secondary);
            else if (h < 240)
                col = new Color(0, secondary, chroma);
            else if (h < 300)
                col = new Color(secondary, 0, chroma);
            else
                col = new Color(chroma, 0, secondary);

            // Clamping guards against float error pushing a channel just past 0 or 1.
            float r = Mathf.Clamp01(col.r + scaleValue);
            float g = Mathf.Clamp01(col.g + scaleValue);
            float b = Mathf.Clamp01(col.b + scaleValue);
            col = new Color(r,g,b);
            return col;
        }

        /// <summary>
        /// Inverse of HSVToRGB: h, s and v all come out in 0..1. Grey input, where chroma is 0,
        /// gets hue 0 and saturation 0.
        /// </summary>
        public static void RGBToHSV(Color col, out float h, out float s, out float v)
        {
            //https://en.wikipedia.org/wiki/HSL_and_HSV#Hue_and_chroma
            float r = col.r;
            float g = col.g;
            float b = col.b;

            float max = Mathf.Max(r, Mathf.Max(g, b));
            float min = Mathf.Min(r, Mathf.Min(g, b));
            float chroma = max - min;
            float hPrime;
            // The hue sextant is chosen by which channel is largest. Example: pure blue (0,0,1)
            // fails the red and green tests, so hPrime = 4 + 0 = 4, h = 240 degrees, and the
            // normalized hue is about 0.667.
            if (chroma == 0.0f)
                hPrime = 0.0f;
            else if (r == max)
                hPrime = (g - b) / chroma;
            else if (g == max)
                hPrime = 2.0f + (b - r) / chroma;
            else
                hPrime = 4.0f + (r - g) / chroma;

            h = hPrime * 60.0f;
            // Red-dominant colours with more blue than green give a negative hPrime, e.g.
            // (1,0,0.5) gives -0.5, which is -30 degrees, wrapped to 330 degrees (0.917).
            if (h < 0.0f)
                h += 360.0f;
            h = h / 360.0f; //normalize

            // Divides only when chroma is positive, so black never divides by a zero max.
            if (chroma > 0.0f)
                s = chroma / max;
            else
                s = 0;
            v = max;
        }

        /// <summary>
        /// Reads RRGGBB hex, with or without a leading 0x, into an opaque colour. Any invalid
        /// character leaves the default opaque black. Example: "0xFF8000" gives r 1, g 128/255
        /// (about 0.502), b 0.
        /// </summary>
        public static Color ParseHexCol(string colAsHex)
        {
            Color col = new Color(0.0f, 0.0f, 0.0f);
            
            uint colAsUint;
            if (TryParseHex(colAsHex, out colAsUint))
            {
                // Each channel is one byte of the parsed value, masked and shifted down to 0..255.
                uint r = (colAsUint & (0xff << 16)) >> 16;
                uint g = (colAsUint & (0xff << 8)) >> 8;
                uint b = (colAsUint & (0xff << 0)) >> 0;
                col.r = (float)r / 255.0f;
                col.g = (float)g / 255.0f;
                col.b = (float)b / 255.0f;
            }

            return col;
        }

        /// <summary>
        /// Like ParseHexCol but expects AARRGGBB. With only six digits the top byte is 0, so the
        /// colour comes out fully transparent.
        /// </summary>
        public static Color ParseHexColAlpha(string colAsHex)
        {
            Color col = new Color(0.0f, 0.0f, 0.0f);
            
            uint colAsUint;
            if (TryParseHex(colAsHex, out colAsUint))
            {
                // The u suffix keeps the shifted mask unsigned, since 0xff << 24 as an int would
                // be negative.
                uint a = (colAsUint & (0xffu << 24)) >> 24;
                uint r = (colAsUint & (0xff << 16)) >> 16;
                uint g = (colAsUint & (0xff << 8)) >> 8;
                uint b = (colAsUint & (0xff << 0)) >> 0;
                col.a = (float) a / 255.0f;
                col.r = (float)r / 255.0f;
                col.g = (float)g / 255.0f;
                col.b = (float)b / 255.0f;
            }

            return col;
        }

        /// <summary>
        /// Accepts an optional lowercase "0x" prefix, then only hex digits. An empty string, or
        /// "0x" alone, parses as 0 and returns true.
        /// </summary>
        private static bool TryParseHex(string str, out uint num)
        {
            int startingIdx = 0;
            const int hexSchemeChars = 2;
            if (str.Length >= hexSchemeChars && str[0] == '0' && str[1] == 'x')
                startingIdx = hexSchemeChars;

            num = 0u;
            for (int i = startingIdx; i < str.Length; i++)
            {
                int validNum;
                if (!ValidHexNumChar(str[i], out validNum))
                    return false;

                // Each digit shifts in four bits, e.g. "1F" gives 1 then (1 << 4) + 15 = 31. The
                // value holds 32 bits, so at most eight digits are kept whole.
                num = num << 4;
                num += (uint)validNum;
            }

            return true;
        }

        /// <summary>
        /// Maps one character to 0..15, accepting upper- and lowercase A-F. Any other character
        /// returns false and sets val to -1.
        /// </summary>
        private static bool ValidHexNumChar(char c, out int val)
        {
            if (c >= '0' && c <= '9')
            {
                val = c - '0';
                return true;
            }

            if (c >= 'A' && c <= 'F')
            {
                val = 10 + c - 'A';
                return true;
            }

            if (c >= 'a' && c <= 'f')
            {
                val = 10 + c - 'a';
                return true;
            }

            val = -1;
            return false;
        }

        /// <summary>
        /// One-at-a-time style mixing: each character is added and then spread by a shift-add and a
        /// shift-xor, and a final avalanche runs after the loop. Null and empty strings both hash
        /// to 0. The arithmetic wraps on uint overflow, which the mixing relies on.
        /// </summary>
        public static uint Hash(string str)
        {
            uint hash = 0;
            if (str != null)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    hash += str[i];
                    hash += (hash << 10);
                    hash ^= (hash >> 6);
                }
                hash += (hash << 3);
                hash ^= (hash >> 11);
                hash += (hash << 15);            
            }

            return hash;
        }

        //Convert a time in seconds to a string with format m:ss:dd.
        //where 'm' is the minutes,
        //'ss' is the seconds,
        //and 'dd' are the hundreds of seconds
        public static string TimeToString(float timeInSecs)
        {
            // Negative times clamp to 0. Example: 75.456 s gives iTime 75, 1 minute, 15 seconds,
            // and (int)7545.6 % 100 = 45, which prints "1:15.45".
            float time = Mathf.Max(0.0f, timeInSecs);
            int iTime = (int)time;
            int iMins = iTime / 60;
            int iSecs = iTime % 60;
            // Hundredths are truncated, not rounded, and minutes are not wrapped into hours.
            int iHundreds = ((int) (time * 100.0f)) % 100;
            return $"{iMins}:{iSecs:00}.{iHundreds:00}";
        }

        /// <summary>
        /// Same split as TimeToString without hundredths, so 75.9 s prints "1:15" because the
        /// fraction is truncated.
        /// </summary>
        public static string TimeToStringMS(float timeInSecs)
        {
            int iTime = (int)Mathf.Max(0.0f, timeInSecs);
            int iMins = iTime / 60;
            int iSecs = iTime % 60;
            return $"{iMins}:{iSecs:00}";
        }

        public static string TimeToStringHMS(float timeInSecs)
        {
            // Example: 3725 s gives 62 minutes, 1 hour, 62 % 60 = 2 minutes, and 5 seconds, which
            // prints "1:02:05".
            int iTime = (int)Mathf.Max(0.0f, timeInSecs);
            int mins = iTime / 60;
            int hours = mins / 60;
            mins %= 60; //remaining minutes
            int secs = iTime % 60;
            return $"{hours}:{mins:00}:{secs:00}";
        }

        public static string DateToStringYMDHMS(DateTime date)
        {
            // Zero-padded fields, year-month-day, then an underscore and hour-minute-second, so
            // for four-digit years these strings sort in time order.
            return $"{date.Year:0000}{date.Month:00}{date.Day:00}_{date.Hour:00}{date.Minute:00}{date.Second:00}";
        }

        /// <summary>
        /// Reads the whole file in 4096-byte chunks. Returns null and logs a warning if opening or
        /// reading throws, and closes the stream on every path.
        /// </summary>
        public static byte[] LoadFileContents(string path)
        {
            FileStream file = null;
            byte[] contents = null;
            try
            {
                file = new FileStream(path, FileMode.Open, FileAccess.Read);
                
                const int chunkSize = 4096;
                List<byte> bytes = new List<byte>(chunkSize);
                int readBytes = chunkSize;
                // The loop stops after the first read shorter than a chunk. A file whose length is
                // an exact multiple of 4096 therefore ends with one more read that returns 0
                // bytes.
                while (readBytes == chunkSize)
                {
                    byte[] chunk = new byte[chunkSize];
                    readBytes = file.Read(chunk, 0, chunkSize);
                    // A full chunk is appended whole. A short final chunk copies only the bytes
                    // actually read, so the unused tail of the buffer never reaches the result.
                    if (readBytes == chunkSize)
                    {
                        bytes.AddRange(chunk);
                    }
                    else
                    {
                        for (int i = 0; i < readBytes; i++)
                            bytes.Add(chunk[i]);
                    }
                }
                contents = bytes.ToArray();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Error loading contents of file " + path + ": " + ex.ToString());
                contents = null;
            }
            finally
            {
                if (file != null)
                    file.Close();
            }

            return contents;
        }

        /// <summary>
        /// Each PackToByteArray overload writes the value's BitConverter bytes, in machine byte
        /// order, at offset and advances offset by that size. The caller must size msg, and an
        /// index past the end throws partway through. The matching UnpackFromArray overload reads
        /// the same layout back.
        /// </summary>
        public static void PackToByteArray(byte[] msg, int val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, uint val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, short val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, ushort val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, long val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, ulong val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, float val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        public static void PackToByteArray(byte[] msg, double val, ref int offset)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                msg[offset] = bytes[i];
                offset++;
            }
        }

        /// <summary>
        /// Booleans take one byte, 1 or 0, matching the bool UnpackFromArray, which treats any
        /// non-zero byte as true.
        /// </summary>
        public static void PackToByteArray(byte[] msg, bool val, ref int offset)
        {
            msg[offset] = val ? (byte)1 : (byte)0;
            offset++;
        }

        public static void PackToByteArray(byte[] msg, byte val, ref int offset)
        {
            msg[offset] = val;
            offset++;
        }

        public static void PackToByteArray(byte[] msg, sbyte val, ref int offset)
        {
            msg[offset] = (byte)val;
            offset++;
        }

        /// <summary>
        /// Each UnpackFromArray overload checks that offset plus the value's size fits in the
        /// array. On success it reads, advances offset and returns true. Otherwise it sets val to 0
        /// or false, leaves offset unchanged and returns false, so callers can stop at the first
        /// short read.
        /// </summary>
        public static bool UnpackFromArray(byte[] array, out byte val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 1;

            if (hasSpace)
            {
                val = array[offset];
                offset++;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out sbyte val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 1;
            if (hasSpace)
            {
                val = (sbyte)array[offset];
                offset++;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out bool val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 1;
            if (hasSpace)
            {
                val = array[offset] != 0 ? true : false;
                offset++;
                return hasSpace;
            }

            val = false;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out short val, ref int offset)
        {
            // Two bytes for 16-bit values, four for int, uint and float, and eight for long, ulong
            // and double. These match the sizes the Pack overloads advance by.
            bool hasSpace = array.Length >= offset + 2;
            if (hasSpace)
            {
                val = BitConverter.ToInt16(array, offset);
                offset += 2;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out ushort val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 2;
            if (hasSpace)
            {
                val = BitConverter.ToUInt16(array, offset);
                offset += 2;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out int val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 4;
            if (hasSpace)
            {
                val = BitConverter.ToInt32(array, offset);
                offset += 4;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out uint val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 4;
            if (hasSpace)
            {
                val = BitConverter.ToUInt32(array, offset);
                offset += 4;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out long val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 8;
            if (hasSpace)
            {
                val = BitConverter.ToInt64(array, offset);
                offset += 8;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out ulong val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 8;
            if (hasSpace)
            {
                val = BitConverter.ToUInt64(array, offset);
                offset += 8;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out float val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 4;
            if (hasSpace)
            {
                val = BitConverter.ToSingle(array, offset);
                offset += 4;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        public static bool UnpackFromArray(byte[] array, out double val, ref int offset)
        {
            bool hasSpace = array.Length >= offset + 8;
            if (hasSpace)
            {
                val = BitConverter.ToDouble(array, offset);
                offset += 8;
                return hasSpace;
            }

            val = 0;
            return hasSpace;
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to 0..255, e.g. 0.25 gives 63.75, which rounds to 64.
        /// ConvertByteTo01Float maps it back to 64/255, about 0.251.
        /// </summary>
        public static byte Convert01FloatToByte(float f)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255.0f);
        }

        public static float ConvertByteTo01Float(byte b)
        {
            return (float)b / 255.0f;
        }

        /// <summary>
        /// Maps min..max to -32767..32767 around the range centre. Example: min 0, max 10, f 7.5
        /// gives centre 5 and (7.5-5)/5 = 0.5, so 16383.5 rounds to 16384. Values outside the range
        /// clamp to the ends.
        /// </summary>
        public static short ConvertNormalizedFloatToShort(float f, float min, float max)
        {
            float centerVal = (max + min) / 2.0f;
            return (short)Mathf.RoundToInt(Mathf.Clamp((f - centerVal) / (max - centerVal), -1.0f, 1.0f) * 32767.0f);
        }

        /// <summary>
        /// Inverse of ConvertNormalizedFloatToShort. 16384 gives 16384/32767 ≈ 0.50002, then
        /// (1.50002)/2 ≈ 0.75001, and Lerp(0,10) ≈ 7.5. The value -32768 maps just below min
        /// because Lerp clamps its t.
        /// </summary>
        public static float ConvertShortToNormalizedFloat(short s, float min, float max)
        {
            float f = (float)s;
            f /= 32767.0f; //convert to -1 .. 1 range
            f = (f + 1.0f) * 0.5f; //convert to 0 .. 1
            return Mathf.Lerp(min, max, f);
        }
        
        /// <summary>
        /// Maps 0..max to 0..65535, clamping negatives to 0. Example: f 5, max 10 gives 32767.5,
        /// which rounds to 32768.
        /// </summary>
        public static ushort ConvertNormalizedPositiveFloatToUShort(float f, float max)
        {
            return (ushort)Mathf.RoundToInt(Mathf.Clamp01(f / max) * 65535.0f);
        }

        public static float ConvertUShortToNormalizedPositiveFloat(ushort s, float max)
        {
            return ((float)s / 65535.0f) * max;
        }

        /// <summary>
        /// Maps min..max to 0..255 with clamping. Example: min -1, max 1, f 0 gives 127.5, which
        /// rounds to 128, and ConvertByteToNormalizedFloat returns about 0.0039, so the round trip
        /// has a step of (max-min)/255.
        /// </summary>
        public static byte ConvertNormalizedFloatToByte(float f, float min, float max)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01((f - min)/(max - min) ) * 255.0f);
        }

        public static float ConvertByteToNormalizedFloat(byte b, float min, float max)
        {
            float f = (float)b;
            f /= 255.0f; //convert to 0 .. 1 range
            return Mathf.Lerp(min, max, f);
        }

        /// <summary>
        /// Stores f as an int scaled by invMaxPrecision. The integer part is truncated toward zero
        /// and the fraction is rounded separately, so signs match. Example: 3.14159 at 1000 gives
        /// 3*1000 + 142 = 3142, and -2.5 gives -2000 + -500 = -2500. f * invMaxPrecision must fit
        /// in an int.
        /// </summary>
        public static int ConvertToFixedPoint(float f, int invMaxPrecision)
        {
            int intPart = (int) f;
            float fracPart = f - intPart;
            int intFracPart = Mathf.RoundToInt(fracPart * invMaxPrecision);
            return intPart * invMaxPrecision + intFracPart;
        }

        public static float ConvertFromFixedPoint(int i, int invMaxPrecision)
        {
            // Integer division and remainder both keep the sign of i, so -2500 splits into -2 and
            // -0.5, giving -2.5 back.
            int intPart = i / invMaxPrecision;
            float fracPart = (float) (i % invMaxPrecision) / invMaxPrecision;
            return intPart + fracPart;
        }

        /// <summary>
        /// Thin wrappers over GamepadInputs, so callers that only hold Utils can query the input
        /// type.
        /// </summary>
        public static bool IsInputTypeLocalHuman(InputType inputType)
        {
            return GamepadInputs.IsLocalPlayer(inputType);
        }

        public static bool IsInputTypeHuman(InputType inputType)
        {
            return GamepadInputs.IsHumanPlayer(inputType);
        }

        //Finds a key press, if any, on a keyboard
        public static KeyCode FetchKey()
        {
            //Return the first KeyCode pressed, if any
            //https://answers.unity.com/questions/36948/how-can-i-detect-which-key-is-pressed.html
            if (allKeyCodes == null)
            {
                // Enum.GetValues returns the values sorted by value, so the scan below tests them
                // in that order.
                allKeyCodes = (KeyCode[]) Enum.GetValues(typeof(KeyCode));
            }

            for (int i = 0; i < allKeyCodes.Length; i++)
            {
                // Input.GetKey reports keys held down this frame, not only new presses. When
                // several are held, the lowest enum value wins.
                if (Input.GetKey(allKeyCodes[i]))
                    return allKeyCodes[i];
            }

            // KeyCode value 0 is KeyCode.None, which is returned when no key is held.
            return (KeyCode)0;
        }

        // Converts key codes to regular string, e.g. "MouseButton0" becomes "Mouse Button 0"
        public static string ConvertToString(KeyCode code)
        {
            // Inserts a space before each uppercase letter that follows a non-uppercase one, and
            // turns underscores into spaces. Example: "LeftShift" becomes "Left Shift".
            // Consecutive capitals stay together, and digits get no space, so "Alpha1" stays
            // "Alpha1".
            string str = code.ToString();
            string newStr = "";
            newStr += str[0];
            bool wasUpperCase = Char.IsUpper(newStr[0]);
            for (int i = 1; i < str.Length; i++)
            {
                bool isUpperCase = Char.IsUpper(str[i]);
                if (isUpperCase && !wasUpperCase)
                    newStr += ' ';
                if (str[i] == '_')
                    newStr += ' ';
                else
                    newStr += str[i];
                wasUpperCase = isUpperCase;
            }

            return newStr;
        }

        //NOTE: Unity's GetComponentInChildren does not work if the root object has the same component type as the child component we're trying to find.
        public static T GetComponentInChildren<T>(GameObject obj, bool includeInactive) where T : Component
        {
            // GetComponentsInChildren includes obj itself, so a component on the root comes first
            // and is returned. Returns null when none exists.
            T comp = null;
            T[] items = obj.GetComponentsInChildren<T>(includeInactive);
            if (items != null && items.Length > 0)
                comp = items[0];
            return comp;
        }
        
        public static T GetComponentInChildren<T>(MonoBehaviour obj, bool includeInactive) where T : Component
        {
            T comp = null;
            T[] items = obj.GetComponentsInChildren<T>(includeInactive);
            if (items != null && items.Length > 0)
                comp = items[0];
            return comp;
        }

        public static void MakeChildUsingSameTransform(Transform parent, Transform child)
        {
            // Assigning parent keeps the child's world pose. The local values are reset afterwards
            // so the child sits exactly on the parent, and doing the resets first would have been
            // undone by the reparent.
            child.parent = parent;
            child.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
            child.localRotation = Quaternion.identity;
            child.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        }
        
        public static void ChangeLayerRecursively(Transform root, int layer)
        {
            // Depth-first: the root's layer is set before its children are visited, and every
            // descendant gets the same layer.
            root.gameObject.layer = layer;
            foreach (Transform child in root)
            {
                ChangeLayerRecursively(child, layer);
            }
        }

        //If we're camped on the transform at runtime, we have to worry about settings its parent to null
        //before destroying it, so all the children get removed before the parent.
        //If we're in editor mode, we have to use the immediate version.
        public static void DestroyAllChildren(Transform t)
        {
            // Always takes child 0 until none are left. At runtime Destroy is deferred, so the
            // detach from the parent is what drops childCount; without it this loop would never
            // end. DestroyImmediate removes the child at once.
            bool isPlaying = Application.isPlaying;
            while (t.childCount > 0)
            {
                Transform child = t.GetChild(0);
                if (isPlaying)
                {
                    child.parent = null;
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                else
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>
        /// Shifts later elements left over index, then shrinks by one. Example: [a,b,c,d] with
        /// index 1 becomes [a,c,d]. Replaces the caller's array reference through ref.
        /// </summary>
        public static void ArrayRemoveAt<T>(ref T[] array, int index)
        {
            for (int i = index; i < array.Length - 1; i++)
            {
                array[i] = array[i + 1];
            }
            Array.Resize<T>(ref array, array.Length - 1);
        }

        /// <summary>
        /// Grows by one, shifts elements from index onward right, then writes elem. index may equal
        /// the old length to append, e.g. [a,b] with index 2 gives [a,b,e].
        /// </summary>
        public static void ArrayInsertAt<T>(ref T[] array, int index, T elem)
        {
            Array.Resize<T>(ref array, array.Length + 1);
            for (int i = array.Length - 1; i > index; i--)
            {
                array[i] = array[i - 1];
            }
            array[index] = elem;
        }

        /// <summary>
        /// Builds a quad centred on the origin in the XY plane, with corners from bottom-left going
        /// around to top-left and two triangles (0,1,2) and (0,2,3). All vertices share col and a
        /// +Z normal, and the UVs span 0..1 across the quad.
        /// </summary>
        public static void FillQuadGeometry(Vector2 halfSize, Color col, out Vector3[] verts, out Vector3[] normals, out Vector2[] uvs, out Color[] cols, out int[] indices)
        {
            verts = new Vector3[4];
            normals = new Vector3[4];
            uvs = new Vector2[4];
            cols = new Color[4];
            indices = new[] {0, 1, 2, 0, 2, 3};

            verts[0] = new Vector3(-halfSize.x, -halfSize.y, 0.0f);
            verts[1] = new Vector3(halfSize.x, -halfSize.y, 0.0f);
            verts[2] = new Vector3(halfSize.x, halfSize.y, 0.0f);
            verts[3] = new Vector3(-halfSize.x, halfSize.y, 0.0f);

            uvs[0] = new Vector2(0.0f, 0.0f);
            uvs[1] = new Vector2(1.0f, 0.0f);
            uvs[2] = new Vector2(1.0f, 1.0f);
            uvs[3] = new Vector2(0.0f, 1.0f);

            for (int i = 0; i < 4; i++)
            {
                cols[i] = col;
                normals[i] = new Vector3(0.0f, 0.0f, 1.0f);
            }
        }

        //See https://docs.unity3d.com/Manual/raw-image-file-format.html for info about the layout of the Raw16 heightmap
        public static bool ExportHeightmapToRaw16(TerrainData terrain, string path)
        {
            // Unity heightmaps are square, so the resolution serves as both width and height, and
            // the whole map is read from the origin.
            int tWidth = terrain.heightmapResolution;
            int tHeight = terrain.heightmapResolution;
            float[,] heights = terrain.GetHeights(0, 0, tWidth, tHeight);
            return ExportHeightmapToRaw16(heights, tWidth, tHeight, path);
        }

        /// <summary>
        /// Heights are expected in 0..1 as returned by GetHeights and are scaled to 16-bit
        /// 0..65535, each written as two bytes in machine byte order. Returns false and logs a
        /// warning if the file write throws.
        /// </summary>
        public static bool ExportHeightmapToRaw16(float [,] heights, int tWidth, int tHeight, string path)
        {
            int numHeights = tWidth * tHeight;
            byte[] heightsAsBytes = new byte[2 * numHeights];
            for (int i = 0; i < numHeights; i++)
            {
                // GetHeights returns [y, x], so bytes go out row by row with x fastest, as in
                // Raw16.
                int x = i % tWidth;
                // Example: with tWidth 513, sample 514 is x 1, y 1.
                int y = i / tWidth;
                float height = heights[y, x];
                byte[] asBytes = BitConverter.GetBytes((ushort)Mathf.RoundToInt(65535.0f*height));
                heightsAsBytes[2 * i] = asBytes[0];
                heightsAsBytes[2 * i + 1] = asBytes[1];
            }

            bool written = true;
            try
            {
                File.WriteAllBytes(path, heightsAsBytes);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error writing heightmap to file: " + path + " - " + ex.ToString());
                written = false;
            }

            return written;
        }
        
        //Returns a Gaussian random number
        public static float GenerateGaussianRandomNumber()
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * UnityEngine.Random.value - 1.0f;
                V = 2.0f * UnityEngine.Random.value - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            return U * S;
        }

        /// <summary>
        /// Same method, but returns both coordinates of the accepted point as two independent
        /// samples, so one rejection loop yields two numbers.
        /// </summary>
        public static void GenerateGaussianRandomNumbers(out float r0, out float r1)
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * UnityEngine.Random.value - 1.0f;
                V = 2.0f * UnityEngine.Random.value - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            r0 = U * S;
            r1 = V * S;
        }
        
        //Returns a Gaussian random number
        public static float GenerateGaussianRandomNumber(System.Random random)
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * (float) random.NextDouble() - 1.0f;
                V = 2.0f * (float) random.NextDouble() - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            return U * S;
        }

        public static void GenerateGaussianRandomNumbers(System.Random random, out float r0, out float r1)
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * (float) random.NextDouble() - 1.0f;
                V = 2.0f * (float) random.NextDouble() - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            r0 = U * S;
            r1 = V * S;
        }
        
        /// <summary>
        /// Overload drawing its uniform values from the MultithreadRandom's Next property.
        /// </summary>
        public static float GenerateGaussianRandomNumber(MultithreadRandom random)
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * random.Next - 1.0f;
                V = 2.0f * random.Next - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            return U * S;
        }
        
        public static void GenerateGaussianRandomNumbers(MultithreadRandom random, out float r0, out float r1)
        {
            //https://en.wikipedia.org/wiki/Marsaglia_polar_method
            float U, V, S;
            do
            {
                U = 2.0f * random.Next - 1.0f;
                V = 2.0f * random.Next - 1.0f;
                S = U * U + V * V;
            } while (S >= 1.0f);
            S = Mathf.Sqrt((-2.0f * Mathf.Log(S)) / S);
            r0 = U * S;
            r1 = V * S;
        }

        /// <summary>
        /// Renders cam once into a temporary render texture of the requested size, copies it to the
        /// CPU and writes it to filePath as PNG. Returns false and logs to the IO channel if any
        /// step throws.
        /// </summary>
        public static bool TakeScreenshot(Camera cam, string filePath, int width, int height)
        {
            bool success = true;
            RenderTexture temp = RenderTexture.GetTemporary(width, height, 24);
            Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false);
            try
            {
                //Ok so apparently it's not officially supported to set targetTexture to RenderTexture since it causes rendering things to that texture
                //instead of buffered early frames, but this doesn't seem to cause problems at least in latest version of unity. And doing it at runtime will still not matter for previous
                //frames since the original targetTexture will have been used.
                //NOTE: Instead of doing all this we could set the targetTexture back and forth before and after rendering to the temp texture, but copying that back to the texture would be slower anyway.
                //   We also can't read the original targettexture into the final texture asynchronously, but it's likely that the profiler didn't display that it pipelined the operation properly
                //   when we set targettexture to null.
                RenderTexture savedTargetTexture = cam.targetTexture;
                // The saved target is restored after the render, so the camera keeps drawing where
                // it did before.
                cam.targetTexture = temp;
                cam.Render();
                // ReadPixels copies from RenderTexture.active, so temp must be made active before
                // the copy, and Apply uploads the copied pixels to the texture.
                RenderTexture.active = temp;
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                texture.Apply();
                cam.targetTexture = savedTargetTexture;
                RenderTexture.active = null;
                
                byte[] bytes = texture.EncodeToPNG();
                File.WriteAllBytes(filePath, bytes);
            }
            catch (Exception ex)
            {
                success = false;
                Logger.Log(LogChannels.IO, "Error saving screenshot to file: " + ex.ToString());
            }
            finally
            {
                // The temporary texture is released and the Texture2D destroyed on every path.
                if (temp != null)
                    RenderTexture.ReleaseTemporary(temp);
                UnityEngine.Object.Destroy(texture);
            }

            return success;
        }

        /// <summary>
        /// Enables or disables a shader keyword from one bool, so callers avoid branching.
        /// </summary>
        public static void SetMaterialKeyword(Material material, string keyword, bool set)
        {
            if (set)
                material.EnableKeyword(keyword);
            else
                material.DisableKeyword(keyword);
        }
        
        /// <summary>
        /// Stores each component under name + ".x" and so on. The matching Deserialize call must
        /// use the same name, or GetSingle throws for the missing key.
        /// </summary>
        public static void SerializeVector2(System.Runtime.Serialization.SerializationInfo info, string name, Vector2 vector)
        {
            info.AddValue(name + ".x", vector.x);
            info.AddValue(name + ".y", vector.y);
        }
        
        public static Vector2 DeserializeVector2(System.Runtime.Serialization.SerializationInfo info, string name)
        {
            Vector2 vector = new Vector2();
            vector.x = info.GetSingle(name + ".x");
            vector.y = info.GetSingle(name + ".y");
            return vector;
        }

        public static void SerializeVector3(System.Runtime.Serialization.SerializationInfo info, string name, Vector3 vector)
        {
            info.AddValue(name + ".x", vector.x);
            info.AddValue(name + ".y", vector.y);
            info.AddValue(name + ".z", vector.z);
        }
        
        public static Vector3 DeserializeVector3(System.Runtime.Serialization.SerializationInfo info, string name)
        {
            Vector3 vector = new Vector3();
            vector.x = info.GetSingle(name + ".x");
            vector.y = info.GetSingle(name + ".y");
            vector.z = info.GetSingle(name + ".z");
            return vector;
        }

        /// <summary>
        /// All four components are stored as they are, so the quaternion is not normalized on the
        /// way in or out.
        /// </summary>
        public static void SerializeQuaternion(System.Runtime.Serialization.SerializationInfo info, string name, Quaternion quat)
        {
            info.AddValue(name + ".x", quat.x);
            info.AddValue(name + ".y", quat.y);
            info.AddValue(name + ".z", quat.z);
            info.AddValue(name + ".w", quat.w);
        }

        public static Quaternion DeserializeQuaternion(System.Runtime.Serialization.SerializationInfo info, string name)
        {
            Quaternion quat = new Quaternion();
            quat.x = info.GetSingle(name + ".x");
            quat.y = info.GetSingle(name + ".y");
            quat.z = info.GetSingle(name + ".z");
            quat.w = info.GetSingle(name + ".w");
            return quat;
        }

        /// <summary>
        /// Bit i holds booleans[i], e.g. [true,false,true] gives 5. Entries past index 7 are
        /// dropped because (byte)(1 &lt;&lt; 8) is 0.
        /// </summary>
        public static byte PackBooleansInByte(bool[] booleans)
        {
            byte val = 0;
            for (int i = 0; i < booleans.Length; i++)
            {
                if (booleans[i])
                {
                    val |= (byte)(1 << i);
                }
            }
            return val;
        }

        /// <summary>
        /// Fills booleans from bit i of val, so the caller's array length decides how many flags
        /// are read, and entries past index 7 come out false.
        /// </summary>
        public static void UnpackBooleansInByte(byte val, ref bool[] booleans)
        {
            for (int i = 0; i < booleans.Length; i++)
            {
                booleans[i] = (val & (byte)(1 << i)) != 0;
            }
        }

        public static void SetLayerRecursively(GameObject obj, string layerName)
        {
            // Resolves the layer by name, then applies the int overload to obj and all
            // descendants.
            int layer = LayerMask.NameToLayer(layerName);
            SetLayerRecursively(obj, layer);
        }

        public static void SetLayerRecursively(GameObject obj, int layer)
        {
            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>
        /// Default of 16 segments.
        /// </summary>
        public static void DrawGizmosCircle(Vector3 pos, Vector3 normal, float radius)
        {
            DrawGizmosCircle(pos, normal, radius, 16);
        }
        
        /// <summary>
        /// Draws a circle of numSteps line segments in the plane perpendicular to normal. The
        /// comparison with 1 assumes normal has unit length.
        /// </summary>
        public static void DrawGizmosCircle(Vector3 pos, Vector3 normal, float radius, int numSteps)
        {
            Vector3 tangent;
            Vector3 binormal;

            Vector3 up = new Vector3(0.0f, 1.0f, 0.0f);
            float project = Mathf.Abs(Vector3.Dot(normal, up));
            // When normal is almost parallel to up, the cross product would degenerate, so the X
            // and Z axes are used as the in-plane basis instead.
            if (1.0f - project < Mathf.Epsilon)
            {
                tangent = new Vector3(1.0f, 0.0f, 0.0f);
                binormal = new Vector3(0.0f, 0.0f, 1.0f);
            }
            else
            {
                tangent = Vector3.Cross(normal, up).normalized;
                binormal = Vector3.Cross(tangent, normal).normalized;
            }
            float angle = 0.0f;
            float stepSize = 2.0f*Mathf.PI / numSteps;
            // Starts at angle 0 on the tangent axis. After numSteps steps the angle reaches 2π, so
            // the last segment closes back onto this start point.
            Vector3 prev = pos + radius*tangent;
            for (int i = 0; i < numSteps; i++)
            {
                angle += stepSize;
                float y = radius * Mathf.Sin(angle);
                float x = radius * Mathf.Cos(angle);
                Vector3 pos3d = pos + x*tangent + y*binormal;
                Gizmos.DrawLine(prev, pos3d);

                prev = pos3d;
            }
        }

        /// <summary>
        /// Default head size of 20% of the arrow length.
        /// </summary>
        public static void DrawGizmosArrow(Vector3 pos, Vector3 to)
        {
            DrawGizmosArrow(pos, to, 0.2f);
        }

        /// <summary>
        /// Draws the shaft from pos to to, plus a triangular head whose length and width are
        /// arrowSize times the arrow's length. A zero-length arrow draws nothing.
        /// </summary>
        public static void DrawGizmosArrow(Vector3 pos, Vector3 to, float arrowSize)
        {
            Vector3 dir = to - pos;
            float mag = dir.magnitude;

            if (mag <= 0.0f)
                return;

            Vector3 tangent;

            Vector3 fwd = new Vector3(0.0f, 0.0f, 1.0f);
            // The direction is parallel to Z when its length equals its Z projection. The cross
            // product would then vanish, so X is used as the sideways axis.
            if (mag - Mathf.Abs(Vector3.Dot(dir, fwd)) < Utils.Epsilon)
            {
                tangent = new Vector3(1.0f, 0.0f, 0.0f);
            }
            else
            {
                tangent = Vector3.Cross(dir, fwd).normalized;
            }

            // Example: pos at the origin, to (0,0,10) and arrowSize 0.2 place the head base 8
            // units along the shaft, with corners 1 unit either side on X.
            float offset = 0.5f * arrowSize * mag;
            Vector3 pos0 = pos + (1.0f - arrowSize) * dir + offset * tangent;
            Vector3 pos1 = pos + (1.0f - arrowSize) * dir - offset * tangent;

            Gizmos.DrawLine(pos, to);
            Gizmos.DrawLine(to, pos0);
            Gizmos.DrawLine(to, pos1);

            Gizmos.DrawLine(pos0, pos1);
        }
        /// <summary>
        /// Returns null and logs a warning when the file is missing or LoadImage fails. The 16x16
        /// size is a placeholder, since LoadImage resizes the texture to the image.
        /// </summary>
        public static Texture2D LoadTextureFromPath(string path)
        {
            Texture2D texture = null;
            if (File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                texture = new Texture2D(16, 16);
                if (!texture.LoadImage(data))
                {
                    Logger.LogWarning("Error loading image from path. The loading didn't succeed");
                    texture = null;
                }
            }
            else
            {
                Logger.LogWarning("Error loading texture from path. The file doesn't exist: " + path);
            }

            return texture;
        }

        /// <summary>
        /// Encodes as JPG or PNG and writes to path, creating missing folders. Returns true only
        /// after a successful write; empty encodings and thrown exceptions both log a warning and
        /// return false.
        /// </summary>
        public static bool SaveTextureToPath(Texture2D texture, string path, bool isJpg)
        {
            bool success = false;
            try
            {
                byte[] bytes;
                if (isJpg)
                    bytes = texture.EncodeToJPG();
                else
                    bytes = texture.EncodeToPNG();

                if (bytes != null && bytes.Length > 0)
                {
                    // Creates missing folders. A bare file name gives an empty dirPath, which
                    // needs no folder.
                    string dirPath = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                        Directory.CreateDirectory(dirPath);
                    
                    File.WriteAllBytes(path, bytes);
                    success = true;
                }
                else
                {
                    string fileType = isJpg ? "jpg" : "png";
                    Logger.LogWarning("Error building " + fileType + " version of the texture " + texture.name);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Error saving texture " + texture.name + " to file " + path + ": " + ex.ToString());
            }

            return success;
        }
        
        //Converts a rendertexture into a texture2d.
        public static Texture2D ConvertToTexture2D(RenderTexture texture)
        {
            // RGB24 drops the alpha channel. ReadPixels copies from RenderTexture.active, which is
            // left pointing at the input texture when the method returns.
            Texture2D texture2D = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
            RenderTexture.active = texture;

            texture2D.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            texture2D.Apply();

            return texture2D;
        }
    }
}

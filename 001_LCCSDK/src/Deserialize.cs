/*
 * Recovers text from byte arrays by XORing them in place against a repeating key, decoding the
 * bytes as UTF-8 and cutting the string at a marker character. The methods share one shape and
 * differ in four ways: whether byte 0 is XORed, the key period, the marker, and whether the result
 * starts at character 0 or 1. No state is kept between calls. The caller's array d is overwritten,
 * so running a method a second time on the same array with the same key flips the XORed bytes
 * back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace PrivateImplementationDetailsLOkWPANW
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public class Deserialize
    {
        /// <summary>
        /// Byte 0 is left as stored, and the Substring start of 1 drops it. The key is read at i %
        /// 81, so a key shorter than 81 bytes fails once d reaches that length.
        /// </summary>
        public static string XorDecodeLeadingSkipTerminated(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 81]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            // The cut is by character position in the decoded string, not by byte. IndexOf returns
            // -1 when the marker is absent, which makes Substring throw
            // ArgumentOutOfRangeException.
            s = s.Substring(1, s.IndexOf((char)202));
            return s;
        }
        public static string XorDecodeSkipOneCut(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 0;
            //decode start
            while (i < DLength)
            {
                // C# takes the sign of a remainder from the left operand, and i is never negative,
                // so i % -158 equals i % 158: for i = 160 it gives 2.
                d[i] = (byte)(d[i] ^ k[i % -158]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)188));
            return s;
        }
        public static string XorDecodeKeepFromStart(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 174]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            // Starting at 0 keeps character 0, which comes from byte 0; the loop above leaves that
            // byte as stored.
            s = s.Substring(0, s.IndexOf((char)212));
            return s;
        }
        public static string XorDecodeSkipOneNul(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % -192]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)152));
            return s;
        }
        public static string XorDecodeSkipOneByteCut(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % -97]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)161));
            return s;
        }
        public static string DeserializeLiteral(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 0;
            // Every byte from index 0 is XORed here with a 64-byte period; for example d[70] uses
            // k[6].
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 64]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            // The marker lies above the single-byte range, so in UTF-8 it spans three bytes of d
            // but only one character of s.
            s = s.Substring(0, s.IndexOf((char)58447));
            return s;
        }
        public static string XorDecodeSkipOneDelimitA(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 0;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 190]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)153));
            return s;
        }
        public static string XorDecodeSkipOneDelimitB(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 0;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 113]); //byte 避免int的隐式类型转换
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)25));
            return s;
        }
        public static string XorDecodeSkipOneDelimitC(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 159]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)238));
            return s;
        }
        public static string XorDecodeSkipOneDelimitD(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 1;
            //decode start
            while (i < DLength)
            {
                // As with the other negative divisors, -82 acts as an 82-byte period because i is
                // never negative.
                d[i] = (byte)(d[i] ^ k[i % -82]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            s = s.Substring(1, s.IndexOf((char)87));
            return s;
        }
        public static string XorDecodeKeepFromStartDelimitE(byte[] k, byte[] d)
        {
            int DLength = d.Length;
            int i = 0;
            //decode start
            while (i < DLength)
            {
                d[i] = (byte)(d[i] ^ k[i % 71]);
                i++;
            }
            string s = System.Text.Encoding.UTF8.GetString(d);
            // Keeps from character 0 and stops just before the marker, so the marker itself is not
            // returned.
            s = s.Substring(0, s.IndexOf((char)113));
            return s;
        }
    }
}

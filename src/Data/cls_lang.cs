/*
 * Picks a language code when the object is constructed. A four-character STRING_LANG_MODE setting
 * from the fixed list is passed on unchanged; any other setting, including one of the wrong
 * length, falls back to the OS user UI language written as four hex digits. The chosen code goes
 * to my_get_lang_string, and any exception along the way sends "0400" instead.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SmartClipboardBRIVERIA.Properties;

namespace SmartClipboardBRIVERIA.Data
{
    public class cls_lang
    {
       

        public cls_lang()
        {
            
            try
            {
                string m_LangMode;
                // Lowercasing lets a setting such as "0C09" match the lowercase case labels; a
                // null setting throws here and ends up in the catch, which uses "0400".
                m_LangMode = Settings.Default.STRING_LANG_MODE.ToLower();
                //帶入原預設語系
                if (m_LangMode.Length != 4)
                {
                    // "x8" pads the returned id to eight lowercase hex digits and Substring(4, 4)
                    // keeps the low four, e.g. 0x1A2B gives "00001a2b" and then "1a2b".
                    string lcid = GetUserDefaultUILanguage().ToString("x8").Substring(4, 4);
                    my_get_lang_string(lcid);
                    return;
                }
                // Each listed code is passed through unchanged. Codes such as "0c04" or "1404",
                // which my_get_lang_string lists but this switch does not, go to default and use
                // the OS language instead.
                switch (m_LangMode)
                {
                    case "0400":
                        {
                            my_get_lang_string("0400");
                            break;
                        }
                    case "0409":
                        {
                            my_get_lang_string("0409");
                            break;
                        }
                    case "0c09":
                        {
                            my_get_lang_string("0c09");
                            break;
                        }
                    case "1009":
                        {
                            my_get_lang_string("1009");
                            break;
                        }
                    case "0404":
                        {
                            my_get_lang_string("0404");
                            break;
                        }
                    case "0804":
                        {
                            my_get_lang_string("0804");
                            break;
                        }
                    case "0411":
                        {
                            my_get_lang_string("0411");
                            break;
                        }
                    case "0412":
                        {
                            my_get_lang_string("0412");
                            break;
                        }
                    case "0407":
                        {
                            my_get_lang_string("0407");
                            break;
                        }
                    case "040c":
                        {
                            my_get_lang_string("040c");
                            break;
                        }
                    case "0410":
                        {
                            my_get_lang_string("0410");
                            break;
                        }
                    case "0419":
                        {
                            my_get_lang_string("0419");
                            break;
                        }
                    case "040a":
                        {
                            my_get_lang_string("040a");
                            break;
                        }
                    case "0c0a":
                        {
                            my_get_lang_string("0c0a");
                            break;
                        }
                    case "0816":
                        {
                            my_get_lang_string("0816");
                            break;
                        }
                    case "0416":
                        {
                            my_get_lang_string("0416");
                            break;
                        }
                    case "0813":
                        {
                            my_get_lang_string("0813");
                            break;
                        }
                    case "0405":
                        {
                            my_get_lang_string("0405");
                            break;
                        }
                    case "040e":
                        {
                            my_get_lang_string("040e");
                            break;
                        }
                    case "0415":
                        {
                            my_get_lang_string("0415");
                            break;
                        }
                    case "0422":
                        {
                            my_get_lang_string("0422");
                            break;
                        }

                    // Same OS-language fallback as the wrong-length case above.
                    default:
                        {
                            string lcid = GetUserDefaultUILanguage().ToString("x8").Substring(4, 4);
                            my_get_lang_string(lcid);
                            break;
                        }

                }
                
            }
            catch (Exception)
            {
                my_get_lang_string("0400");

            }
            
        }

        /// <summary>
        /// Win32 function that returns the current user's UI language id; only the low four hex
        /// digits of it are used above.
        /// </summary>
        [DllImport("kernel32.dll ")]
        public static extern int GetUserDefaultUILanguage(); // Defined in winnls.h

        /// <summary>
        /// Starts as "0400", the same code the constructor falls back to when it fails.
        /// </summary>
        private string m_lanID = "0400"; //default lang is 400
        /// <summary>
        /// Takes the four-character lowercase code chosen by the constructor. The switch lists the
        /// ids it recognizes; "040e", which the constructor can pass, has no case here and falls
        /// out of the switch.
        /// </summary>
        private void my_get_lang_string(string p_ID)
        {
			switch (p_ID)
            {
                case "0400":
                    break;
                case "0409":
                    break;
                case "0c09":
                    break;
                case "1009":
                    break;
                case "0404":
                    break;
                case "0c04":
                    break;
                case "1404":
                    break;
                case "0804":
                    break;

                case "0411":
                    break;
                case "0412":
                    break;
                case "0407":
                    break;
                case "040c":
                    break;
                case "0410":
                    break;
                case "0419":
                    break;
                case "040a":
                    break;

                case "0c0a":
                    break;
                case "0416":
                    break;
                case "0816":
                    break;
                case "0813":
                    break;
                case "0405":
                    break;
                case "0415":
                    break;
                case "0422":
                    break;
                


            }
        }



        /// <summary>
        /// Reverses by UTF-16 code unit, e.g. "abc" becomes "cba"; null and empty input both give
        /// an empty string.
        /// </summary>
        string reverse_string(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            char[] charArray = input.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
    
}

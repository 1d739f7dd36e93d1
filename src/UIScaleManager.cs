/*
 * Classifies the primary screen against a 1920 reference and maps the class to a UI scale factor.
 * The longer screen side, in WPF units from SystemParameters, is divided by 1920 to give a ratio.
 * A ratio at or below 0.8 is Small, one at or above 1.25 is Large, and anything else is Normal.
 * ScaleValue returns 0.8, 1.25 or 1 for those classes, while RealScaleValue returns the raw ratio.
 */
using System;
using System.Windows;

namespace SmartClipboardBRIVERIA
{
    public class UIScaleManager
    {
        /// <summary>
        /// Example: a longer side of 2560 gives 2560 / 1920 ≈ 1.33, which is Large, so 1.25 is
        /// returned; a side of 1536 gives exactly 0.8, which is Small.
        /// </summary>
        public static double ScaleValue
        {
            get
            {
                switch (ScreenType)
                {
                    case EResoueceType.Small:
                        return UIScaleManager._minScaleValue;
                    case EResoueceType.Large:
                        return UIScaleManager._maxScaleValue;
                }
                return 1;
            }
        }
        public static double RealScaleValue
        {
            get
            {
                return _percentWidth;
            }
        }
        private static double _percentWidth
        {
            get
            {
                return AbsoluteScreenWidth / 1920;
            }
        }
        /// <summary>
        /// Using the longer side keeps the ratio the same in portrait and landscape.
        /// </summary>
        private static double AbsoluteScreenWidth
        {
            get
            {
                try
                {
                    return System.Windows.SystemParameters.PrimaryScreenWidth > System.Windows.SystemParameters.PrimaryScreenHeight ? System.Windows.SystemParameters.PrimaryScreenWidth : System.Windows.SystemParameters.PrimaryScreenHeight;
                }
                catch
                {
                    return System.Windows.SystemParameters.PrimaryScreenWidth > System.Windows.SystemParameters.PrimaryScreenHeight ? System.Windows.SystemParameters.PrimaryScreenWidth : System.Windows.SystemParameters.PrimaryScreenHeight;
                }
            }
        }
        public static EResoueceType ScreenType
        {
            get
            {
                switch (_percentWidth)
                {
                    case double percent when percent <= UIScaleManager._minScaleValue:
                        return EResoueceType.Small;
                    case double percent when percent >= UIScaleManager._maxScaleValue:
                        return EResoueceType.Large;
                    default:
                        return EResoueceType.Normal;
                }
            }
        }
        /// <summary>
        /// Returns the shorter side of the work area, which excludes the taskbar.
        /// </summary>
        internal static double GetSmallWorkAreaLen()
        {
            double smallLen = SystemParameters.WorkArea.Width > SystemParameters.WorkArea.Height ? SystemParameters.WorkArea.Height : SystemParameters.WorkArea.Width;
            return smallLen;
        }
        private static double _minScaleValue = 0.8;
        private static double _maxScaleValue = 1.25;
    }
}

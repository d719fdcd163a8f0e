// Stand-in for the maker's Galvefen library: the device is not here, so the date of its OS image
// comes from GALVEFEN_IMAGE_VERSION (yyyy-MM-dd); unset, it is today's date (a current image).
using System;
using System.Globalization;

namespace Galvefen {
    public static class MainBoard {
        public static DateTime GetImageVersion() {
            string strValue = Environment.GetEnvironmentVariable("GALVEFEN_IMAGE_VERSION");
            if (string.IsNullOrEmpty(strValue))
                return DateTime.Today;
            return DateTime.ParseExact(strValue, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Rewrites a Google Drive share URL into a direct-download URL by taking the ID after /file/d/ and
 * appending it to a fixed prefix. For a path like /file/d/abc_123/view the result ends with
 * id=abc_123; any other URL is returned unchanged.
 */
using UnityEngine;
using System.Text.RegularExpressions;

namespace Melritec.Spaces.MediaWallCtrl
{

    public static class MediaWallUtility
    {

        private const string driveID_PATTERN = @"/file/d/([a-zA-Z0-9_-]+)";
        private const string alterDriveID_PATTERN = @"(?<=/file/d/)([a-zA-Z0-9_-]+)";


        private const string gDriveDirectDownload = "https://drive.google.com/uc?export=download&id=";

        public static string ConvertURLToDirectDownloadLink(string url)
        {
            Match driveID_MATCH = Regex.Match(url, driveID_PATTERN);

            if (driveID_MATCH.Success)
            {

                return gDriveDirectDownload + driveID_MATCH.Groups[1].Value;
            }


            return url;
        }

    }
}

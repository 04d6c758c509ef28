/*
 * Extracts the last path segment of a URL or path, cut after the last extension match.
 */
namespace Veltefen.Unity.Q3dPlayer
{
	class Utils
	{
	        public static string GetFileNameWithoutPath(string url, string extension)
	        {
	                int lastIndexOfForwardSlash = url.LastIndexOfAny(new[] {'/', '\\'});
	                int lastIndexOfExtension = url.LastIndexOf(extension);
	                if (lastIndexOfExtension == -1)
	                {
	                        return url.Substring(lastIndexOfForwardSlash + 1, url.Length - lastIndexOfForwardSlash - 1);
	                }
	                else
	                {
	                        // For "a/b/rec.q3d" with ".q3d", the slash is at 3 and the extension
	                        // at 7, giving a length of 7 and the result "rec.q3d".
	                        return url.Substring(lastIndexOfForwardSlash + 1,
	                                lastIndexOfExtension - (lastIndexOfForwardSlash + 1) + extension.Length);
	                }
	        }
	}
}

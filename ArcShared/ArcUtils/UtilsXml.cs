namespace ArcShared.ArcUtils
{
    public static class UtilsXml
    {
        /// <summary>
        /// The name of the first element tag in the text, skipping an XML declaration, comments
        /// and processing instructions: "&lt;ARC_Node_Dx a='1'&gt;..." gives "ARC_Node_Dx". An
        /// empty string when there is no element.
        /// </summary>
        public static string GetFirstTag(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return string.Empty;
            var index = 0;
            while ((index = xml.IndexOf('<', index)) >= 0 && index + 1 < xml.Length)
            {
                var next = xml[index + 1];
                if (next == '?' || next == '!' || next == '/')
                {
                    index++;
                    continue;
                }
                var end = index + 1;
                while (end < xml.Length && !char.IsWhiteSpace(xml[end]) && xml[end] != '>' && xml[end] != '/')
                    end++;
                return xml.Substring(index + 1, end - index - 1);
            }
            return string.Empty;
        }
    }
}

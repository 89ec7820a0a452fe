namespace ValdaTro
{
    /// <summary>
    /// Metadáta jedného súboru volania (obsah sa načíta až na požiadanie)
    /// </summary>
    public class CallFileInfo
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// Chybové súbory volania (2.txt, 2ex.txt) začínajú na "2"
        /// </summary>
        public bool IsError => FileName != null && FileName.StartsWith("2");

        /// <summary>
        /// Veľkosť súboru na zobrazenie
        /// </summary>
        public string GetSizeDisplay()
        {
            if (Size < 1024)
                return $"{Size} B";
            if (Size < 1024 * 1024)
                return $"{Size / 1024.0:F1} KB";
            return $"{Size / (1024.0 * 1024.0):F1} MB";
        }
    }
}

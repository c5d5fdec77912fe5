namespace ObmeNo.Core;

public static class S3FileNameSanitizer
{
    /// <summary>
    /// Sanitizes a filename for S3 upload by Base64 encoding the filename while preserving the file extension.
    /// This ensures consistent encoding/decoding in the database using .NET's built-in Base64 methods.
    /// </summary>
    /// <param name="fileName">Original filename</param>
    /// <returns>
    /// Sanitized filename with Base64 encoded name, suffixed with the original file extension
    /// </returns>
    public static string SanitizeForS3(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
        
        // Base64 encode the filename (without extension)
        var base64Name = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nameWithoutExtension))
            .Replace("+", "-")
            .Replace("/", "_");
        
        // Add extension back (original file type)
        return base64Name + extension;
    }
    
    /// <summary>
    /// Creates a sanitized S3-compatible filename by Base64 encoding the name and appending a UTC timestamp.
    /// </summary>
    /// <param name="originalFileName">Original filename</param>
    /// <returns>Sanitized filename safe for S3 upload</returns>
    public static string CreateSafeFileName(string originalFileName)
    {
        // Null or empty input is returned unchanged, with no timestamp.
        if (string.IsNullOrEmpty(originalFileName)) return originalFileName;
        
        var extension = Path.GetExtension(originalFileName);
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(originalFileName);
        
        // First: Base64 encode the filename
        var sanitizedName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nameWithoutExtension))
            .Replace("+", "-")
            .Replace("/", "_");
        
        // Second resolution only, so two calls with the same name in one second give the same
        // result.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        
        // Add timestamp for uniqueness
        return $"{sanitizedName}_{timestamp}{extension}";
    }
    
}

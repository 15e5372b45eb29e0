/*
 * Converts between byte arrays and comma-separated decimal text, for example {1, 255} to "1,255"
 * and back.
 */
using System.Linq;

namespace Esigner.Services.EncryptDecrypt.Datasign;

public static class DataSignHelper
{
    public static byte[] ConvertByteStringToByteArray(string byteString)
    {
        // Any item outside 0–255 or not numeric makes byte.Parse throw.
        return byteString.Split(',').Select(val => byte.Parse(val)).ToArray();
    }
    
    public static string ConvertByteArrayToByteString(byte[] byteArray)
    {
        return string.Join(",", byteArray.Select(b => b.ToString()));
    }
}

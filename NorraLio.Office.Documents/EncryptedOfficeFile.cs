using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

/// <summary>
/// 読み取りパスワード付きの Office ファイル（ECMA-376 の暗号化パッケージ）を調べ、復号する。
/// 暗号化されたファイルは複合ファイルで、EncryptionInfo と EncryptedPackage の 2 つのストリームを持つ。
/// </summary>
public static class EncryptedOfficeFile
{
    private static readonly XNamespace E = "http://schemas.microsoft.com/office/2006/encryption";
    private static readonly XNamespace PasswordKey = "http://schemas.microsoft.com/office/2006/keyEncryptor/password";
    private static readonly byte[] VerifierInputBlock = [0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79];
    private static readonly byte[] VerifierHashBlock = [0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e];
    private static readonly byte[] KeyValueBlock = [0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6];
    private const int SegmentLength = 4096;

    /// <summary>
    /// A zip, a legacy binary file or anything that does not parse as a compound file with both
    /// streams counts as not encrypted.
    /// </summary>
    public static bool IsEncrypted(byte[] data)
    {
        if (data.Length < 512 || BitConverter.ToUInt64(data, 0) != 0xE11AB1A1E011CFD0) return false;
        try
        {
            _ = VbaProject.ReadCompoundStream(data, "EncryptionInfo");
            _ = VbaProject.ReadCompoundStream(data, "EncryptedPackage");
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or FileNotFoundException or ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the decrypted package (the zip), or null when the password is missing or wrong or
    /// the data is not an Agile-encrypted package.
    /// </summary>
    public static byte[]? Decrypt(byte[] data, string? password)
    {
        if (password is null) return null;
        try
        {
            byte[] info = VbaProject.ReadCompoundStream(data, "EncryptionInfo");
            // Only the Agile form (version 4.4, flags 0x40, XML after the first 8 bytes) is read;
            // it is what Office 2010 and later write.
            if (BitConverter.ToUInt16(info, 0) != 4 || BitConverter.ToUInt16(info, 2) != 4) return null;
            var root = XDocument.Parse(Encoding.UTF8.GetString(info, 8, info.Length - 8)).Root!;
            var keyData = root.Element(E + "keyData")!;
            var key = root.Element(E + "keyEncryptors")!.Elements(E + "keyEncryptor")
                .Where(k => (string?)k.Attribute("uri") == PasswordKey.NamespaceName)
                .Select(k => k.Element(PasswordKey + "encryptedKey")).FirstOrDefault();
            if (key is null || !Supported(keyData) || !Supported(key)) return null;

            Func<byte[], byte[]>? hash = Hash((string)key.Attribute("hashAlgorithm")!);
            byte[] salt = Convert.FromBase64String((string)key.Attribute("saltValue")!);
            int keyBytes = (int)key.Attribute("keyBits")! / 8;
            // H0 = H(salt + password), then each round hashes the round number before the
            // previous value.
            byte[] h = hash!([.. salt, .. Encoding.Unicode.GetBytes(password)]);
            int spin = (int)key.Attribute("spinCount")!;
            for (int i = 0; i < spin; i++) h = hash([.. BitConverter.GetBytes(i), .. h]);
            byte[] Derive(byte[] block) => Fit(hash([.. h, .. block]), keyBytes);
            byte[] Open(byte[] block, string attribute) =>
                Aes(Derive(block), salt, Convert.FromBase64String((string)key.Attribute(attribute)!));

            int saltSize = (int)key.Attribute("saltSize")!;
            byte[] verifierInput = Open(VerifierInputBlock, "encryptedVerifierHashInput")[..saltSize];
            byte[] verifierHash = Open(VerifierHashBlock, "encryptedVerifierHashValue")[..(int)key.Attribute("hashSize")!];
            // A wrong password decrypts the verifier to bytes whose hash does not match.
            if (!CryptographicOperations.FixedTimeEquals(hash(verifierInput), verifierHash)) return null;
            byte[] secret = Open(KeyValueBlock, "encryptedKeyValue")[..((int)keyData.Attribute("keyBits")! / 8)];

            // The package starts with its plain length, then 4096-byte segments, each with an IV
            // made from the key data salt and the segment number.
            byte[] package = VbaProject.ReadCompoundStream(data, "EncryptedPackage");
            long size = BitConverter.ToInt64(package, 0);
            Func<byte[], byte[]> dataHash = Hash((string)keyData.Attribute("hashAlgorithm")!)!;
            byte[] dataSalt = Convert.FromBase64String((string)keyData.Attribute("saltValue")!);
            int blockSize = (int)keyData.Attribute("blockSize")!;
            using var output = new MemoryStream();
            for (int offset = 8, segment = 0; offset < package.Length && output.Length < size; offset += SegmentLength, segment++)
            {
                int length = Math.Min(SegmentLength, package.Length - offset);
                length -= length % blockSize;
                if (length == 0) break;
                byte[] iv = Fit(dataHash([.. dataSalt, .. BitConverter.GetBytes(segment)]), blockSize);
                output.Write(Aes(secret, iv, package[offset..(offset + length)]));
            }
            if (output.Length < size) return null;
            return output.ToArray()[..(int)size];
        }
        catch (Exception e) when (e is XmlException or FormatException or CryptographicException or InvalidDataException
            or FileNotFoundException or ArgumentException or IndexOutOfRangeException or NullReferenceException or OverflowException)
        {
            return null;
        }
    }

    private static bool Supported(XElement e) =>
        (string?)e.Attribute("cipherAlgorithm") == "AES" && (string?)e.Attribute("cipherChaining") == "ChainingModeCBC"
        && Hash((string?)e.Attribute("hashAlgorithm")) is not null;

    private static Func<byte[], byte[]>? Hash(string? name) => name switch
    {
        "SHA1" => SHA1.HashData,
        "SHA256" => SHA256.HashData,
        "SHA384" => SHA384.HashData,
        "SHA512" => SHA512.HashData,
        _ => null
    };

    /// <summary>Cuts a value to the length, or pads it with 0x36 bytes.</summary>
    private static byte[] Fit(byte[] value, int length) =>
        value.Length >= length ? value[..length] : [.. value, .. Enumerable.Repeat((byte)0x36, length - value.Length)];

    private static byte[] Aes(byte[] key, byte[] iv, byte[] data)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data, Fit(iv, aes.BlockSize / 8), PaddingMode.None);
    }
}

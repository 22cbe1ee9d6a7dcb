using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32;

namespace InstallGuardian.Core;

// Converte valores do registro (object tipado devolvido pela API + RegistryValueKind) em bytes canonicos
// gravaveis no contrato comum. Como o schema guarda byte[] (blob), tipo e dado primitivo precisam de uma
// codificacao unica, caso contrario o comparador nao reconhece um valor inalterado entre dois snapshots e
// reporta falsos ADDED/MODIFIED. O contrato:
//   REG_SZ, REG_EXPAND_SZ -> UTF-16 LE sem terminador nulo ("C:\Caminho\Arquivo.txt")
//   REG_MULTI_SZ          -> [int32 count LE][string...] cada uma prefixada como pelo BinaryWriter (UTF-16)
//   REG_DWORD             -> int32 LE 4 bytes
//   REG_QWORD             -> int64 LE 8 bytes
//   demais (BINARY, NONE, DWORD_BIG_ENDIAN, LINK, RESOURCE_*) -> bytes brutos ja devolvidos pela API
//
// O decode e estrito e lanca InvalidDataException para dados malformados, evitando gravar lixo em silencio.
public static class RegistryValueCodec
{
    /// <summary>
    /// Caps displayed text at 500 characters; FormatHex shows at most 167 bytes, since each byte
    /// takes 3 characters.
    /// </summary>
    private const int MaxFormatLength = 500;

    public static byte[] Encode(object value, RegistryValueKind kind)
    {
        ArgumentNullException.ThrowIfNull(value);

        switch (kind)
        {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
                // The default Unicode encoding is UTF-16 LE and writes no BOM or terminator, so
                // equal strings always give equal bytes.
                return Encoding.Unicode.GetBytes(value as string ?? throw new ArgumentException($"A string is required for {kind}.", nameof(value)));
            case RegistryValueKind.MultiString:
                return EncodeMultiString(value as string[] ?? throw new ArgumentException("A string[] is required for MultiString.", nameof(value)));
            case RegistryValueKind.DWord:
                return EncodeDWord(value);
            case RegistryValueKind.QWord:
                return EncodeQWord(value);
            default:
                // Blob opaco: padroniza em byte[] mas preserva o conteudo exato.
                return (byte[])(value as byte[] ?? throw new ArgumentException($"A byte[] is required for {kind}.", nameof(value))).Clone();
        }
    }

    // Inverso do Encode: usa o tipo armazenado para escolher a conversao e devolve o valor tipado.
    public static object Decode(byte[] data, RegistryValueKind kind)
    {
        ArgumentNullException.ThrowIfNull(data);

        switch (kind)
        {
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
                // No length check here: an odd byte count decodes leniently rather than throwing.
                return Encoding.Unicode.GetString(data);
            case RegistryValueKind.MultiString:
                return DecodeMultiString(data);
            case RegistryValueKind.DWord:
                RequireLength(data, 4, kind);
                // A DWORD decodes as a signed int even though Encode also accepts uint; 0xFFFFFFFF
                // comes back as -1.
                return BinaryPrimitives.ReadInt32LittleEndian(data);
            case RegistryValueKind.QWord:
                RequireLength(data, 8, kind);
                return BinaryPrimitives.ReadInt64LittleEndian(data);
            default:
                return (byte[])data.Clone();
        }
    }

    // Representacao unica para a tela de diferenca: a mesma entrada sai igual ao ser exibida duas vezes.
    public static string Format(RegistryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.ValueName is null)
        {
            // A key-only entry has no data to show.
            return "(chave)";
        }
        if (entry.Data is null)
        {
            return string.Empty;
        }

        string text;
        try
        {
            var value = Decode(entry.Data, (RegistryValueKind)entry.ValueKind);
            text = value switch
            {
                int i => $"{i} (0x{i:X8})",
                long l => $"{l} (0x{l:X16})",
                string[] list => string.Join(" | ", list),
                string s => s,
                byte[] b => FormatHex(b),
                _ => string.Empty
            };
        }
        catch (InvalidDataException)
        {
            // Dado de outra versao ou corrompido nao deve quebrar a tela: mostra em hexadecimal.
            text = FormatHex(entry.Data);
        }
        return Truncate(text);
    }

    private static byte[] EncodeDWord(object value)
    {
        var bits = value switch
        {
            int i => (uint)i,
            uint u => u,
            _ => throw new ArgumentException("An int is required for DWord.", nameof(value))
        };
        var data = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(data, bits);
        return data;
    }

    private static byte[] EncodeQWord(object value)
    {
        var bits = value switch
        {
            long l => (ulong)l,
            ulong u => u,
            _ => throw new ArgumentException("A long is required for QWord.", nameof(value))
        };
        var data = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(data, bits);
        return data;
    }

    private static byte[] EncodeMultiString(string[] values)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.Unicode, leaveOpen: true))
        {
            // The count is written first as an int32, then each string with a 7-bit length prefix
            // that counts bytes, not characters.
            writer.Write(values.Length);
            foreach (var value in values)
            {
                writer.Write(value);
            }
        }
        return stream.ToArray();
    }

    // Leitura estrita: o prefixo do BinaryWriter costuma pular bytes ou estourar a contagem quando o dado
    // foi gravado com outra codificacao, e isso deve falhar em vez de virar lista de strings vazias.
    private static string[] DecodeMultiString(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            using var reader = new BinaryReader(stream, Encoding.Unicode, leaveOpen: true);
            var count = reader.ReadInt32();
            // Every string takes at least one prefix byte, so a valid count can never exceed the
            // data length; larger counts are rejected before allocation.
            if (count < 0 || count > data.Length)
            {
                throw new InvalidDataException($"Malformed MultiString count: {count}.");
            }
            var values = new string[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = reader.ReadString();
            }
            return values;
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            throw new InvalidDataException("Malformed MultiString data.", ex);
        }
    }

    private static void RequireLength(byte[] data, int expected, RegistryValueKind kind)
    {
        if (data.Length != expected)
        {
            throw new InvalidDataException($"{kind} data must be {expected} bytes, found {data.Length}.");
        }
    }

    // Valores binarios podem ter milhares de bytes;
    // cortar evita travar a UI ao exibir a diferenca detalhada.
    private static string FormatHex(byte[] data)
    {
        // (500 + 2) / 3 = 167 bytes, which is 167 * 3 - 1 = 500 characters including the
        // separators.
        const int maxBytes = (MaxFormatLength + 2) / 3;
        var count = Math.Min(data.Length, maxBytes);
        var sb = new StringBuilder(count * 3);
        for (var i = 0; i < count; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            sb.Append(data[i].ToString("X2"));
        }
        if (count < data.Length)
        {
            sb.Append(" ...");
        }
        return sb.ToString();
    }

    private static string Truncate(string text) =>
        text.Length > MaxFormatLength ? text[..MaxFormatLength] + "..." : text;
}

/*
 * Maps core enums and values to Portuguese display text and formats timestamps for the UI. Every
 * enum mapping falls back to the enum's own name for values it does not list.
 */
using System.Globalization;
using InstallGuardian.Core;

namespace InstallGuardian.App.Infrastructure;

public static class Labels
{
    public static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    public const string DateTimeFormat = "dd/MM/yyyy HH:mm:ss";

    public static string SessionStatusText(SessionStatus status) => status switch
    {
        SessionStatus.Preparing => "Preparando",
        SessionStatus.Recording => "Gravando",
        SessionStatus.Processing => "Processando",
        SessionStatus.Ready => "Concluída",
        SessionStatus.Failed => "Falhou",
        _ => status.ToString()
    };

    public static string ChangeText(ChangeKind kind) => kind switch
    {
        ChangeKind.Created => "Criado",
        ChangeKind.Modified => "Modificado",
        ChangeKind.Deleted => "Excluído",
        _ => kind.ToString()
    };

    public static string ItemText(ItemKind item) => item switch
    {
        ItemKind.File => "Arquivo",
        ItemKind.Folder => "Pasta",
        ItemKind.RegistryKey => "Chave",
        ItemKind.RegistryValue => "Valor",
        _ => item.ToString()
    };

    public static string ResidueText(ResidueStatus status) => status switch
    {
        ResidueStatus.Residue => "Resíduo",
        ResidueStatus.Clean => "Limpo",
        ResidueStatus.ChangedSince => "Alterado depois",
        ResidueStatus.NotCheckable => "Não verificado",
        _ => status.ToString()
    };

    /// <summary>
    /// Null means there is no value name and shows nothing, while an empty name is the registry's
    /// default value and shows a label instead.
    /// </summary>
    public static string ValueNameText(string? valueName) =>
        valueName switch
        {
            null => string.Empty,
            "" => "(Padrão)",
            _ => valueName
        };

    public static string FormatDate(DateTime value)
    {
        // A value with Unspecified kind is treated as UTC and then converted to local time, so
        // stored UTC values that carry no kind still display locally. The fixed pattern used with
        // the invariant culture keeps day/month order on any machine culture.
        var local = value.Kind == DateTimeKind.Local ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
        return local.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero or negative ticks mean there is no timestamp, so the result is an empty string.
    /// </summary>
    public static string FormatTicks(long utcTicks) =>
        utcTicks > 0 ? FormatDate(new DateTime(utcTicks, DateTimeKind.Utc)) : string.Empty;
}

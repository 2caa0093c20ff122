/*
 * Reads and writes AppSettings as JSON through the settings context's AppSettings type info. The
 * path overloads wrap the stream overloads. Saving creates any missing parent directory, writes to
 * a sibling .tmp file and then moves it over the target, so an exception during serialization
 * leaves the earlier file untouched. Loading opens the file read-only.
 */
using System;
using System.IO;
using System.Text.Json;
using App.Serialization;

namespace ElraNex.Core.Settings;

/// <summary>用 System.Text.Json 读写 <see cref="AppSettings"/>（源生成器 + 各可序列化模型的 TypeInfo，AOT 安全）。</summary>
public static class AppSettingsSerializer
{
    public static void Save(AppSettings settings, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stream);
        JsonSerializer.Serialize(stream, settings, SettingsJsonContext.Default.AppSettingsTypeInfo);
    }

    public static void Save(AppSettings settings, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tempPath = path + ".tmp";
        using (var fs = File.Create(tempPath)) Save(settings, fs);
        File.Move(tempPath, path, overwrite: true);
    }

    public static AppSettings Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A document that is just JSON null deserializes to null, which is replaced by a default
        // AppSettings.
        return JsonSerializer.Deserialize(stream, SettingsJsonContext.Default.AppSettingsTypeInfo) ?? new AppSettings();
    }

    public static AppSettings Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var fs = File.OpenRead(path);
        return Load(fs);
    }
}

using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;

namespace FfbDoctor.Core.Moza;

/// <summary>
/// Asks the wheelbase for its live settings through the MOZA SDK (which reaches the base through
/// Pit House). The SDK's managed library is loaded from its folder into a collectible context of
/// its own, so the doctor never ships or binds to it and lets go of it after each read.
/// </summary>
public sealed class PitHouseMozaSdkDumper : IMozaSdkDumper
{
    /// <summary>The getters MozaSdkReader maps, with the angle and equaliser it reads as objects.</summary>
    public static IReadOnlyList<string> Getters { get; } =
        [.. Readers.MozaSdkReader.Methods, "getMotorLimitAngle", "getMotorEqualizerAmp"];

    private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;

    public Task<MozaSdkDumpOutcome> DumpAsync(string folder, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // The SDK's calls block, so they run off the caller's thread.
        return Task.Run(() => Dump(folder, cancellationToken), cancellationToken);
    }

    private static MozaSdkDumpOutcome Dump(string folder, CancellationToken ct)
    {
        var log = new StringBuilder();
        var context = new AssemblyLoadContext("MOZA SDK", isCollectible: true);
        try
        {
            // The library is someone else's code: whatever it throws while loading or answering is
            // reported as a failed read, not let through to the audit or the capture.
            Type? api;
            try
            {
                var assembly = context.LoadFromAssemblyPath(Path.Combine(folder, MozaSdk.ManagedLibrary));
                api = assembly.GetExportedTypes().FirstOrDefault(t => t.GetMethod("installMozaSDK", PublicStatic) is not null);
            }
            catch (Exception e)
            {
                return Failed(log, $"{MozaSdk.ManagedLibrary} could not be loaded ({e.Message}).");
            }

            if (api is null)
            {
                return Failed(log, $"{MozaSdk.ManagedLibrary} has no installMozaSDK call, so it is not the MOZA SDK this reader knows.");
            }

            log.AppendLine("Loaded " + MozaSdk.ManagedLibrary + " (" + api.FullName + ")");
            var installed = Text(Call(api, "installMozaSDK", out _));
            log.AppendLine("installMozaSDK: " + installed);
            if (installed != "NORMAL")
            {
                // Without the SDK started every getter fails, which must not read as a base
                // answering zeros.
                return Failed(log, $"The SDK did not start (installMozaSDK answered {installed}); is Pit House running?");
            }

            var errors = new List<string>();
            var readyState = Call(api, "getReadyState", out _) is { } state ? Text(state) : null;
            log.AppendLine("ready state: " + (readyState ?? "?"));

            var devices = new List<MozaSdkDevice>();
            var list = Call(api, "getDeviceList", out var listError);
            if (listError != "NORMAL")
            {
                errors.Add("getDeviceList: " + listError);
            }

            foreach (var device in list as IEnumerable ?? Array.Empty<object>())
            {
                devices.Add(new MozaSdkDevice(Text(Property(device, "Product")), Text(Property(device, "Name"))));
                log.AppendLine($"device {devices[^1].Id}: {devices[^1].Name}");
            }

            // A fresh options instance per read, so no serializer cache keeps the SDK's types alive.
            var json = new JsonSerializerOptions { IncludeFields = true };
            var values = new List<MozaSdkValue>();
            foreach (var getter in Getters)
            {
                ct.ThrowIfCancellationRequested();
                object? answer;
                string error;
                try
                {
                    answer = Call(api, getter, out error);
                }
                catch (TargetInvocationException e)
                {
                    // One getter that throws costs its own row, not the whole read.
                    (answer, error) = (null, "FAILED");
                    errors.Add($"{getter}: {e.InnerException?.Message ?? e.Message}");
                }

                // A failed getter keeps no value: its default would look like a reading.
                JsonElement? value = error == "NORMAL" && answer is not null
                    ? JsonSerializer.SerializeToElement(answer, answer.GetType(), json)
                    : null;
                values.Add(new MozaSdkValue(getter, value, error));
                log.AppendLine($"{getter}: {value?.GetRawText() ?? "-"} ({error})");
                if (error is not "NORMAL" and not "FAILED")
                {
                    errors.Add(getter + ": " + error);
                }
            }

            Call(api, "removeMozaSDK", out _);
            return new MozaSdkDumpOutcome(new MozaSdkDumpResult(values, devices, readyState, errors), null, log.ToString());
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            var inner = e is TargetInvocationException { InnerException: { } cause } ? cause : e;
            return Failed(log, $"The SDK failed while answering ({inner.Message}).");
        }
        finally
        {
            context.Unload();
        }
    }

    /// <summary>
    /// Calls a static SDK method; its error code is its last out parameter, if any. A method this
    /// SDK lacks answers MISSING, so one absent getter costs only its own row.
    /// </summary>
    private static object? Call(Type api, string name, out string error)
    {
        var method = api.GetMethod(name, PublicStatic);
        if (method is null)
        {
            error = "MISSING";
            return null;
        }

        var args = new object?[method.GetParameters().Length];
        var result = method.Invoke(null, args);
        error = args.Length == 0 ? "NORMAL" : Text(args[^1]);
        return result;
    }

    private static object? Property(object? item, string name) => item?.GetType().GetProperty(name)?.GetValue(item);

    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    private static MozaSdkDumpOutcome Failed(StringBuilder log, string why)
    {
        log.AppendLine("failed: " + why);
        return new MozaSdkDumpOutcome(null, why, log.ToString());
    }
}

// Stand-in for the servers the three parts talk to, which can't be had here: part 002's metric
// batch upload and remote configuration, part 003's metric batch upload, and part 001's deployment
// web service with the packages it names. Not the real services: it serves them on 127.0.0.1 at
// the port of the setting STANDIN_PORT (default 5080) and computes each answer from the request
// and the data files in data/ beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon.IonDotnet;
using Amazon.IonDotnet.Builders;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

var port = Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "5080";
var data = Path.Combine(AppContext.BaseDirectory, "data");
var factory = new ValueFactory();
var metricGroupIdPattern = new Regex("^[0-9a-z]{8}$");
var metricSchemaIdPattern = new Regex(@"^[0-9a-z]{4}/\d+/[0-9a-f]{8}$");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// Part 002: a list of metric event structs in Ion; the answer lists the events that fail the checks.
app.MapPost("/{deviceType}/{region}/metric-batch", async (string region, HttpRequest request) =>
{
    if (!request.Headers.ContainsKey("x-amz-access-token"))
    {
        return Results.StatusCode(403);
    }

    List<IIonStruct> events;
    try
    {
        var reader = IonReaderBuilder.Build(await ReadBody(request));
        var batch = reader.MoveNext() == IonType.List ? (IIonContainer)ReadValue(reader) : null;
        events = batch.Cast<IIonStruct>().ToList();
    }
    catch (Exception)
    {
        return Results.StatusCode(400);
    }

    var failures = factory.NewEmptyList();
    foreach (var metricEvent in events)
    {
        var groupId = Text(metricEvent.GetField("metricGroupId"));
        var schemaId = Text(metricEvent.GetField("metricSchemaId"));
        var eventId = Text(metricEvent.GetField("metricEventId"));
        var pairs = metricEvent.GetField("keyValuePairs") as IIonStruct;
        if (groupId != null && metricGroupIdPattern.IsMatch(groupId) && schemaId != null &&
            metricSchemaIdPattern.IsMatch(schemaId) && pairs != null && pairs.Any())
        {
            Console.WriteLine($"002 event: region={region} metricGroupId={groupId} metricSchemaId={schemaId} " +
                              $"metricEventId={eventId} keyValuePairs={ToText(pairs)}");
            continue;
        }

        var failure = factory.NewEmptyStruct();
        failure.SetField("metricEventId", factory.NewString(eventId ?? ""));
        failure.SetField("status", factory.NewSymbol("VALIDATION_FAILURE"));
        failures.Add(failure);
    }

    var isText = request.ContentType?.StartsWith("text/x-amzn-ion") ?? false;
    return isText
        ? Results.Bytes(Encoding.ASCII.GetBytes(ToText(failures)), "text/x-amzn-ion")
        : Results.Bytes(ToBinary(failures), "application/x-amzn-ion");
});

// Part 002: the remote configuration.
app.MapGet("/configuration.json", () => Results.File(Path.Combine(data, "remote-config.json"), "application/json"));

// Part 003: a JSON batch of metric entries.
app.MapPost("/metricsBatch", async (HttpRequest request) =>
{
    if (!request.Headers.ContainsKey("x-credential-token"))
    {
        return Results.StatusCode(403);
    }

    try
    {
        // A byte order mark before the JSON is ignored, as RFC 8259 allows; part 003's uploader writes one.
        using var body = JsonDocument.Parse(Encoding.UTF8.GetString(await ReadBody(request)).TrimStart('\uFEFF'));
        var root = body.RootElement;
        if (!root.TryGetProperty("deviceSerialNumber", out _) || !root.TryGetProperty("deviceType", out _) ||
            !root.TryGetProperty("metricEntries", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            return Results.StatusCode(400);
        }

        foreach (var entry in entries.EnumerateArray())
        {
            var points = entry.GetProperty("dataPoints").EnumerateArray()
                .Select(point => $"{point.GetProperty("name")}={point.GetProperty("value")} ({point.GetProperty("type")})");
            Console.WriteLine($"003 entry: program={entry.GetProperty("program")} source={entry.GetProperty("source")} " +
                              $"dataPoints: {string.Join(", ", points)}");
        }

        return Results.Ok();
    }
    catch (Exception)
    {
        return Results.StatusCode(400);
    }
});

// Part 001: the install deployment of a device, looked up by OS model and customer region.
app.MapGet("/photoapp/v1/deployments/install", (HttpRequest request) =>
{
    var query = request.Query;
    var names = new[] { "dsn", "deviceTypeId", "osModel", "osVersion", "customerRegion" };
    if (names.Any(name => string.IsNullOrEmpty(query[name])))
    {
        return Results.StatusCode(400);
    }

    using var deployments = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "deployments.json")));
    var match = deployments.RootElement.EnumerateArray().FirstOrDefault(deployment =>
        deployment.GetProperty("osModel").GetString() == query["osModel"] &&
        deployment.GetProperty("customerRegion").GetString() == query["customerRegion"]);
    if (match.ValueKind == JsonValueKind.Undefined)
    {
        return Results.NotFound();
    }

    var packageUrl = $"{request.Scheme}://{request.Host}/packages/{match.GetProperty("package").GetString()}";
    return Results.Json(new Dictionary<string, string> { ["sourceUrl"] = packageUrl, ["manifestUrl"] = packageUrl + ".manifest" });
});

// Part 001: the package files the deployments name.
app.MapGet("/packages/{name}", (string name) =>
{
    var path = Path.Combine(data, "packages", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run($"http://127.0.0.1:{port}");

static async System.Threading.Tasks.Task<byte[]> ReadBody(HttpRequest request)
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    return buffer.ToArray();
}

static string Text(IIonValue value)
{
    return (value as IIonText)?.StringValue;
}

// Rebuilds the reader's current value as a tree, so it can be checked and written out again.
IIonValue ReadValue(IIonReader reader)
{
    switch (reader.CurrentType)
    {
        case IonType.Bool: return factory.NewBool(reader.BoolValue());
        case IonType.Int: return factory.NewInt(reader.IntValue());
        case IonType.Float: return factory.NewFloat(reader.DoubleValue());
        case IonType.Decimal: return factory.NewDecimal(reader.DecimalValue());
        case IonType.Timestamp: return factory.NewTimestamp(reader.TimestampValue());
        case IonType.Symbol: return factory.NewSymbol(reader.SymbolValue());
        case IonType.String: return factory.NewString(reader.StringValue());
        case IonType.List:
        case IonType.Struct:
            var isStruct = reader.CurrentType == IonType.Struct;
            IIonContainer container = isStruct ? factory.NewEmptyStruct() : factory.NewEmptyList();
            reader.StepIn();
            while (reader.MoveNext() != IonType.None)
            {
                if (isStruct)
                {
                    container.SetField(reader.CurrentFieldName, ReadValue(reader));
                }
                else
                {
                    container.Add(ReadValue(reader));
                }
            }

            reader.StepOut();
            return container;
        default:
            throw new FormatException($"{reader.CurrentType} is not expected in a metric batch");
    }
}

static string ToText(IIonValue value)
{
    using var text = new StringWriter();
    using var writer = IonTextWriterBuilder.Build(text);
    value.WriteTo(writer);
    writer.Finish();
    return text.ToString();
}

static byte[] ToBinary(IIonValue value)
{
    using var bytes = new MemoryStream();
    using var writer = IonBinaryWriterBuilder.Build(bytes);
    value.WriteTo(writer);
    writer.Finish();
    return bytes.ToArray();
}

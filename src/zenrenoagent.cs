using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using QRCoder;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MQTTnet;
using MQTTnet.Protocol;
using System.IO.Compression;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Connections.Features;

[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(string))]
internal partial class JsonContext : JsonSerializerContext { }

internal static partial class RegexExtractPatterns
{
    /// <summary>
    /// Regex for extracting phone numbers from string:
    /// (?<![\p{L}\p{N}*#]|[€$£¥₹©]\s*|[0-9][ \-./,:]|\b(?:(?:ending|ends)(?: in| with)?|ref|reference|order|invoice|id|no|tel|phone|call|τηλ)\.?:? |\b(?:eur|usd|gbp|chf|inr|rs|ευρω)\.?\s?|\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?|ιαν(?:ουαριο[υσ])?|φεβ(?:ρουαριο[υσ])?|μαρ(?:τιο[υσ])?|απρ(?:ιλιο[υσ])?|μαι(?:ο[υσ])?|ιουν(?:ιο[υσ])?|ιουλ(?:ιο[υσ])?|αυγ(?:ουστο[υσ])?|σεπ(?:τεμβριο[υσ])?|οκτ(?:ωβριο[υσ])?|νοε(?:μβριο[υσ])?|δεκ(?:εμβριο[υσ])?)\.?,? |\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?|ιαν(?:ουαριο[υσ])?|φεβ(?:ρουαριο[υσ])?|μαρ(?:τιο[υσ])?|απρ(?:ιλιο[υσ])?|μαι(?:ο[υσ])?|ιουν(?:ιο[υσ])?|ιουλ(?:ιο[υσ])?|αυγ(?:ουστο[υσ])?|σεπ(?:τεμβριο[υσ])?|οκτ(?:ωβριο[υσ])?|νοε(?:μβριο[υσ])?|δεκ(?:εμβριο[υσ])?)\.? [0-9]{1,2}(?:st|nd|rd|th)?, )(?:[0-9]{4,8}|[0-9]{2,4}[ \-][0-9]{2,4})(?![\p{L}\p{N}…]|[ \-./,:][0-9]|\s?(?:eur|usd|gbp|chf|inr|euro|euros|ευρω|€|\$|£))
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}*#]|[€$£¥₹©]\s*|[0-9][ \-./,:]|\b(?:(?:ending|ends)(?: in| with)?|ref|reference|order|invoice|id|no|tel|phone|call|τηλ)\.?:? |\b(?:eur|usd|gbp|chf|inr|rs|ευρω)\.?\s?|\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?|ιαν(?:ουαριο[υσ])?|φεβ(?:ρουαριο[υσ])?|μαρ(?:τιο[υσ])?|απρ(?:ιλιο[υσ])?|μαι(?:ο[υσ])?|ιουν(?:ιο[υσ])?|ιουλ(?:ιο[υσ])?|αυγ(?:ουστο[υσ])?|σεπ(?:τεμβριο[υσ])?|οκτ(?:ωβριο[υσ])?|νοε(?:μβριο[υσ])?|δεκ(?:εμβριο[υσ])?)\.?,? |\b(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?|ιαν(?:ουαριο[υσ])?|φεβ(?:ρουαριο[υσ])?|μαρ(?:τιο[υσ])?|απρ(?:ιλιο[υσ])?|μαι(?:ο[υσ])?|ιουν(?:ιο[υσ])?|ιουλ(?:ιο[υσ])?|αυγ(?:ουστο[υσ])?|σεπ(?:τεμβριο[υσ])?|οκτ(?:ωβριο[υσ])?|νοε(?:μβριο[υσ])?|δεκ(?:εμβριο[υσ])?)\.? [0-9]{1,2}(?:st|nd|rd|th)?, )(?:[0-9]{4,8}|[0-9]{2,4}[ \-][0-9]{2,4})(?![\p{L}\p{N}…]|[ \-./,:][0-9]|\s?(?:eur|usd|gbp|chf|inr|euro|euros|ευρω|€|\$|£))", RegexOptions.None, 500)]
    public static partial Regex NonStrictExtract();
}

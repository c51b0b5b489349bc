global using System.Collections.Concurrent;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO.Pipes;
global using System.Net;
global using System.Net.NetworkInformation;
global using System.Net.Security;
global using System.Net.Sockets;
global using System.Net.WebSockets;
global using System.Reflection;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Security.Cryptography.X509Certificates;
global using System.Security.Principal;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Text.RegularExpressions;
global using System.Threading.Channels;
global using System.Xml;
global using System.Xml.Linq;
global using Microsoft.AspNetCore.Http;
global using Microsoft.AspNetCore.StaticFiles;
global using Microsoft.Extensions.Logging;
global using MQTTnet;
global using ZenreNo.Agent;
namespace ZenreNo.Agent
{
    /// <summary>Steam library view state (enabled, found, error, running game and installed games).</summary>
    public sealed record SteamLibraryView(bool Enabled, bool Found, string Error, string Running,
        IReadOnlyList<SteamGame> Games);
}

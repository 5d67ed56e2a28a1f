/*
 * Holds fixed licensing values as public constants: two Base64 text values and a default server
 * address.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SwAssistant.Host.Licensing;

public static class LicenseConstants
{
    public const string PublicKeyX = "tvZjBaOLzLrHlJBhSgBa37apAR6iXHPUxDs/52K5418=";
    public const string PublicKeyY = "HGec33Aexjxfvh0akLbzCfYnYRwUQj5dpw5gnpM6EGk=";
    /// <summary>
    /// Const values are compiled into each caller, so changing one means rebuilding any assembly
    /// that reads it.
    /// </summary>
    public const string DefaultServer = "https://solidworks-licenses.example";
}

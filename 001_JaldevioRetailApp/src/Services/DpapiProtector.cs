/*
 * Encrypts and decrypts secrets with Windows DPAPI, bound to the signed-in Windows user.
 */
using System.Security.Cryptography;
using Jaldevio.Retail.Core;

namespace Jaldevio.Retail.App.Services;

public sealed class DpapiProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

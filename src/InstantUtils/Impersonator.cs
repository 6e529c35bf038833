/*
 * Runs code as another Windows account. The constructor logs the user on with a password,
 * duplicates the logon token at impersonation level, and starts impersonating through an identity
 * made from that token. Impersonation stays in effect until Dispose, which ends it and then
 * releases the identity. The native calls are reached through an interface and the identity
 * through a factory field, so each can be substituted.
 */
using InstantUtils;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace InstantUtils
{
  public class Impersonator : IDisposable
  {
    private readonly IWindowsImpersonationContext _ictx;
    private readonly IWindowsIdentity _identity;

    /// <summary>
    /// A failed logon or duplication throws InvalidOperationException before any impersonation
    /// starts.
    /// </summary>
    public Impersonator(string username, string pw, INativeMethods nativeMethods = null)
    {
      // With no argument the real advapi32 calls are used.
      nativeMethods = nativeMethods ?? new NativeMethodsWrapper();

      // Any domain prefix is dropped and the current user's domain is used instead, so
      // "DOMAIN\\svc" logs on as "svc" in Environment.UserDomainName.
      if (username.Contains("\\"))
      {
        username = username.Substring(username.IndexOf('\\') + 1);
      }

      var token = IntPtr.Zero;
      var tokenDup = IntPtr.Zero;

      try
      {
        // Both native calls return nonzero on success; an interactive logon through the default
        // provider is requested.
        if (nativeMethods.LogonUser(username, Environment.UserDomainName, pw,
                LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
        {
          if (nativeMethods.DuplicateToken(token, SecurityImpersonation, ref tokenDup) != 0)
          {
            // The identity is built from the duplicated token before the finally block closes the
            // raw handles.
            _identity = IdentityFactory(tokenDup);
            _ictx = _identity.Impersonate();
          }
          else
          {
            throw new InvalidOperationException("Unable to duplicate the logon token.");
          }
        }
        else
        {
          throw new InvalidOperationException("Unable to log on the specified user.");
        }
      }
      finally
      {
        // Runs on success and failure alike, so neither raw handle outlives the constructor.
        if (tokenDup != IntPtr.Zero)
          CloseHandle(tokenDup);
        if (token != IntPtr.Zero)
          CloseHandle(token);
      }
    }

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Turns a token into the identity to impersonate; by default it wraps a WindowsIdentity, and
    /// as a static field it is shared by every instance.
    /// </summary>
    internal static Func<IntPtr, IWindowsIdentity> IdentityFactory = (token) => new WindowsIdentityImpl(token);

    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 4;

    private const int LOGON32_PROVIDER_DEFAULT = 0;

    private const int SecurityImpersonation = 2;

    private bool _disposed;

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~Impersonator()
    {
      Dispose(false);
    }

    /// <summary>
    /// Only the Dispose path ends impersonation; the finalizer path just sets the flag. The context
    /// is disposed before the identity, so the thread reverts before the identity is released.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (_disposed)
        return;

      if (disposing)
      {
        _ictx?.Dispose();
        _identity?.Dispose();
      }

      _disposed = true;
    }
  }

  internal class WindowsIdentityImpl : IWindowsIdentity
  {
    private readonly WindowsIdentity _identity;

    public WindowsIdentityImpl(IntPtr token)
    {
      _identity = new WindowsIdentity(token);
    }

    public void Dispose()
    {
      _identity.Dispose();
    }

    /// <summary>
    /// Starts impersonating on the calling thread; disposing the returned context reverts it.
    /// </summary>
    public IWindowsImpersonationContext Impersonate()
    {
      return new WindowsImpersonationContextImpl(_identity.Impersonate());
    }
  }

  internal class WindowsImpersonationContextImpl : IWindowsImpersonationContext
  {
    private readonly WindowsImpersonationContext _ictx;

    public WindowsImpersonationContextImpl(WindowsImpersonationContext ictx)
    {
      _ictx = ictx;
    }

    public void Dispose()
    {
      _ictx.Dispose();
    }
  }

  public interface INativeMethods
  {
    int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
    int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
  }

  public class NativeMethodsWrapper : INativeMethods
  {
    public int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken)
    {
      return NativeMethods.LogonUser(lpszUserName, lpszDomain, lpszPassword, dwLogonType, dwLogonProvider, ref phToken);
    }

    public int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken)
    {
      return NativeMethods.DuplicateToken(hToken, impersonationLevel, ref hNewToken);
    }
  }

  public static class NativeMethods
  {
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int LogonUser(string lpszUserName,
string lpszDomain,
string lpszPassword,
int dwLogonType,
int dwLogonProvider,
ref IntPtr phToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern int DuplicateToken(IntPtr hToken,
int impersonationLevel,
ref IntPtr hNewToken);
  }

  public interface IWindowsIdentity
  {
    void Dispose();

    IWindowsImpersonationContext Impersonate();
  }

  public interface IWindowsImpersonationContext
  {
    void Dispose();
  }
}

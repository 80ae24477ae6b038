/*
 * Provides Windows helpers for a remote-control host session. A cross-process mutex lets one
 * controller at a time drive keyboard and mouse, and file actions can run as the user logged on to
 * the process's session. Screen regions are captured through GDI into 4-byte-per-pixel buffers,
 * and global events let another process ask the host to pause input and video. An in-process
 * router gives one of up to four receivers input control, session lock state is captured on first
 * join and restored on last leave, and threads can be bound to the input desktop or run as
 * dedicated background workers. The classes do not call one another; they meet through named
 * kernel objects and caller-supplied callbacks.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Net.WebSockets;
using System.IO.Pipes;
using System.Runtime.Versioning;
using Crm.RemoteControl;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Files;
using H264Sharp;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Crm.RemoteControl.Windows;
/// <summary>
/// Holds ownership of a named session-local mutex from Enter until Dispose. Mutex ownership belongs
/// to a thread, so Dispose must run on the thread that called Enter or ReleaseMutex throws.
/// </summary>
public sealed class DesktopInputGate : IDisposable {
 private readonly Mutex mutex;
 private DesktopInputGate(Mutex mutex) => this.mutex = mutex;
 public static DesktopInputGate Enter(TimeSpan timeout) {
  Mutex mutex;
  // Opening an existing mutex asks only for the rights needed to wait on it and release it, so a
  // mutex created under another account can still be shared.
  try { mutex = MutexAcl.OpenExisting(@"Local\CRM.Connect.DesktopInput", MutexRights.Modify | MutexRights.Synchronize); }
  catch (WaitHandleCannotBeOpenedException) {
   var security = new MutexSecurity();
   // Inheritance is turned off and no inherited rules are copied, so only the three rules below
   // apply: full control for the current user and LocalSystem, and wait/release for any
   // authenticated user.
   security.SetAccessRuleProtection(true, false);
   security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User!, MutexRights.FullControl, AccessControlType.Allow));
   security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
   security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
   try { mutex = MutexAcl.Create(false, @"Local\CRM.Connect.DesktopInput", out _, security); }
   catch (UnauthorizedAccessException) { mutex = MutexAcl.OpenExisting(@"Local\CRM.Connect.DesktopInput", MutexRights.Modify | MutexRights.Synchronize); }
  }
  try {
   bool owned;
   try { owned = mutex.WaitOne(timeout); }
   catch (AbandonedMutexException) { owned = true; }
   if (!owned) throw new IOException("Another controller is using the keyboard or mouse.");
   return new DesktopInputGate(mutex);
  } catch {
   mutex.Dispose();
   throw;
  }
 }
 public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
}
/// <summary>
/// Resolves two folder paths and runs file actions as the interactive user. When the process is not
/// SYSTEM, it uses its own folders and runs actions directly. When it is SYSTEM, it takes the token
/// of the user logged on to the process's session.
/// </summary>
public sealed class FileUserContext : IDisposable {
 private readonly SafeAccessTokenHandle? token;
 private readonly bool system;
 public FileUserContext() {
  using var identity = WindowsIdentity.GetCurrent();
  system = identity.IsSystem;
  if (!system) {
   Home = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
   LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
   return;
  }
  // If no user token is available, construction still succeeds with a null token and both paths
  // empty; Run will then throw UnauthorizedAccessException.
  if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out var value)) return;
  token = value;
  var folder = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
  // A zero result means success; the returned string buffer is freed in finally. On any other
  // result Home stays "".
  if (SHGetKnownFolderPath(ref folder, 0, token.DangerousGetHandle(), out var path) == 0)
   try { Home = Marshal.PtrToStringUni(path) ?? ""; } finally { Marshal.FreeCoTaskMem(path); }
  var localFolder = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
  if (SHGetKnownFolderPath(ref localFolder, 0, token.DangerousGetHandle(), out var localPath) == 0)
   try { LocalAppData = Marshal.PtrToStringUni(localPath) ?? ""; } finally { Marshal.FreeCoTaskMem(localPath); }
 }
 /// <summary>
 /// Before impersonating, Run fetches the session's user token again and compares its SID with the
 /// one captured at construction. If a different user is now logged on, it throws rather than act
 /// for the earlier user.
 /// </summary>
 public FileReply Run(Func<FileReply> action) {
  if (!system) return action();
  if (token == null || token.IsInvalid) throw new UnauthorizedAccessException();
  if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out var current)) throw new UnauthorizedAccessException();
  using (current) {
   using var now = new WindowsIdentity(current.DangerousGetHandle());
   using var expected = new WindowsIdentity(token.DangerousGetHandle());
   if (now.User != expected.User) throw new UnauthorizedAccessException();
  }
  return WindowsIdentity.RunImpersonated(token, action);
 }
 public string Home { get; } = "";
 public string LocalAppData { get; } = "";
 public void Dispose() => token?.Dispose();
 [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out SafeAccessTokenHandle token);
 [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, nint token, out nint path);
}
/// <summary>
/// Copies a region of a device context into a managed byte array with 4 bytes per pixel, top row
/// first.
/// </summary>
public static class GdiDesktopCapture {
 [StructLayout(LayoutKind.Sequential)] private struct BitmapInfo { public uint Size; public int Width, Height; public ushort Planes, BitCount; public uint Compression, ImageSize; public int XPelsPerMeter, YPelsPerMeter; public uint ColorsUsed, ColorsImportant, Color; }
 /// <summary>
 /// Uses the screen-wide DC and always releases it, including when the copy throws.
 /// </summary>
 public static byte[] Read(int x, int y, int sourceWidth, int sourceHeight, int width, int height) {
  var desktop = GetDC(IntPtr.Zero);
  if (desktop == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
  try { return CopyFromDc(desktop, x, y, sourceWidth, sourceHeight, width, height); }
  finally { ReleaseDC(IntPtr.Zero, desktop); }
 }
 /// <summary>
 /// The output may equal or be smaller than the source region, never larger. The byte count is
 /// checked: 1920x1080 gives 8,294,400 bytes, and an overflowing size throws before any GDI object
 /// is created.
 /// </summary>
 public static byte[] CopyFromDc(IntPtr source, int x, int y, int sourceWidth, int sourceHeight, int width, int height) {
  if (source == IntPtr.Zero) throw new ArgumentException("A source DC is required.", nameof(source));
  if (sourceWidth <= 0 || sourceHeight <= 0 || width <= 0 || height <= 0 || width > sourceWidth || height > sourceHeight) throw new ArgumentOutOfRangeException(nameof(width));
  var byteCount = checked(width * height * 4);
  var memory = CreateCompatibleDC(source);
  IntPtr section = IntPtr.Zero, old = IntPtr.Zero;
  if (memory == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
  try {
   // A negative height asks for a top-down bitmap, so the first row in the array is the top of the
   // image.
   var info = new BitmapInfo { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
   section = CreateDIBSection(memory, ref info, 0, out var bits, IntPtr.Zero, 0);
   if (section == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
   old = SelectObject(memory, section);
   // SelectObject reports failure as zero or -1; finally restores the previous object only when
   // one was really selected.
   if (old == IntPtr.Zero || old == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
   bool copied;
   // Equal sizes are a straight copy; otherwise, for example 2560x1440 into 1280x720, the region
   // is stretched after setting the stretch mode.
   if (width == sourceWidth && height == sourceHeight) copied = BitBlt(memory, 0, 0, width, height, source, x, y, 0x40CC0020);
   else {
    if (SetStretchBltMode(memory, 3) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    copied = StretchBlt(memory, 0, 0, width, height, source, x, y, sourceWidth, sourceHeight, 0x40CC0020);
   }
   // GdiFlush makes pending GDI drawing finish before the bitmap memory is read through the raw
   // pointer.
   if (!copied || !GdiFlush()) throw new Win32Exception(Marshal.GetLastWin32Error());
   var pixels = new byte[byteCount];
   Marshal.Copy(bits, pixels, 0, pixels.Length);
   // Starting at index 3 and stepping by 4 sets the fourth byte of every pixel to 255, so the
   // whole buffer is opaque.
   for (var index = 3; index < pixels.Length; index += 4) pixels[index] = 255;
   return pixels;
  } finally {
   if (old != IntPtr.Zero && old != new IntPtr(-1)) SelectObject(memory, old);
   if (section != IntPtr.Zero) DeleteObject(section);
   DeleteDC(memory);
  }
 }
 [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetDC(IntPtr window);
 [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateCompatibleDC(IntPtr source);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr dc, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint operation);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern bool StretchBlt(IntPtr dc, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint operation);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern int SetStretchBltMode(IntPtr dc, int mode);
 [DllImport("gdi32.dll", SetLastError = true)] private static extern bool GdiFlush();
 [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
 [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
/// <summary>
/// Wraps three manual-reset global events per device: a request event shared by all sessions, plus
/// input and video acknowledgements named with a per-session suffix. The host polls them with
/// PauseIfRequested and PauseVideoIfRequested. Another process raises the request through
/// PauseAsync and waits for the acknowledgements.
/// </summary>
public sealed class HostConsentGuard : IDisposable {
 private readonly EventWaitHandle requested;
 private readonly EventWaitHandle acknowledged;
 private readonly EventWaitHandle videoAcknowledged;
 private static string Name(string device, string suffix) => @"Global\VELRILOR.RemoteControl.Consent." + device + "." + suffix;
 public HostConsentGuard(string device, string session = "") {
  var security = new EventWaitHandleSecurity();
  foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
   security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(sid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
  requested = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, Name(device, "request"), out _, security);
  videoAcknowledged = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, Name(device, "video-ack" + session), out _, security);
  acknowledged = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, Name(device, "ack" + session), out _, security);
 }
 /// <summary>
 /// With no request, the acknowledgement is cleared so a later request is acknowledged again. With
 /// a request, held input is released once and acknowledged. If the release throws Win32Exception,
 /// the acknowledgement stays unset, so the next call retries and the requester keeps waiting.
 /// Returns true while a request stands either way.
 /// </summary>
 public bool PauseIfRequested(Action releaseInput) {
  if (!requested.WaitOne(0)) { acknowledged.Reset(); return false; }
  if (!acknowledged.WaitOne(0)) {
   try { releaseInput(); acknowledged.Set(); }
   catch (Win32Exception error) { Diagnostics.Record("host.consent.release", error); }
  }
  return true;
 }
 public bool IsRequested => requested.WaitOne(0);
 public bool PauseVideoIfRequested() {
  if (!requested.WaitOne(0)) { videoAcknowledged.Reset(); return false; }
  videoAcknowledged.Set(); return true;
 }
 /// <summary>
 /// Null sessions means one participant with an empty suffix; any other suffix must be exactly 32
 /// hex digits. Both acknowledgements are opened for each session, then the request is raised and
 /// polled every 50 ms for up to 5 seconds. On success the returned lease clears the request when
 /// disposed.
 /// </summary>
 public static async Task<IDisposable> PauseAsync(string device, CancellationToken cancellation, string[]? sessions = null) {
  var request = EventWaitHandle.OpenExisting(Name(device, "request"));
  var acknowledgements = new List<EventWaitHandle>();
  try {
   foreach (var session in sessions ?? [""]) {
    if (session.Length > 0 && (session.Length != 32 || !session.All(char.IsAsciiHexDigit))) throw new InvalidOperationException("Invalid participant.");
    acknowledgements.Add(EventWaitHandle.OpenExisting(Name(device, "ack" + session)));
    acknowledgements.Add(EventWaitHandle.OpenExisting(Name(device, "video-ack" + session)));
   }
   // An empty sessions array adds no handles and ends here.
   if (acknowledgements.Count == 0) throw new InvalidOperationException("No receiver participant.");
   // Clearing acknowledgements before raising the request keeps one left from an earlier pause
   // from counting.
   foreach (var acknowledgement in acknowledgements) acknowledgement.Reset();
   request.Set();
   using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
   deadline.CancelAfter(TimeSpan.FromSeconds(5));
   while (acknowledgements.Any(ack => !ack.WaitOne(0))) await Task.Delay(50, deadline.Token);
   return new PauseLease(request);
  } catch {
   request.Reset(); request.Dispose(); throw;
  } finally {
   foreach (var acknowledgement in acknowledgements) acknowledgement.Dispose();
  }
 }
 /// <summary>
 /// Clears this session's acknowledgements before closing them; the shared request event is closed
 /// without being reset.
 /// </summary>
 public void Dispose() { videoAcknowledged.Reset(); videoAcknowledged.Dispose(); acknowledged.Reset(); acknowledged.Dispose(); requested.Dispose(); }
 private sealed class PauseLease(EventWaitHandle request) : IDisposable { public void Dispose() { request.Reset(); request.Dispose(); } }
}
public sealed record HostControlState(bool CanControl, int Viewers, string Controller);
/// <summary>
/// Tracks up to four receivers by id, with at most one owner whose input packets are forwarded.
/// There is no locking, so callers must serialize every call.
/// </summary>
public sealed class HostControlRouter(Action<string, byte[]> apply) {
 private readonly Dictionary<string, (string Name, Action<HostControlState> Notify)> members = new();
 private string? owner;
 public void Add(string id, string name, Action<HostControlState> notify) {
  // A fifth member or a duplicate id throws the same exception; the first member added becomes
  // owner.
  if (members.Count >= 4 || !members.TryAdd(id, (name, notify))) throw new InvalidOperationException("Receiver session limit reached.");
  if (members.Count == 1) owner = id;
  Publish();
 }
 public void Take(string id, bool take) {
  // Ignored for unknown ids, for a release by someone who is not owner, and for a take by the
  // current owner. Otherwise the old owner's input is released before ownership changes.
  if (!members.ContainsKey(id) || (!take && owner != id) || (take && owner == id)) return;
  Release(); owner = take ? id : null; Publish();
 }
 public void Input(string id, byte[] packet) { if (owner == id) apply(id, packet); }
 /// <summary>
 /// Sends the release packet but keeps the current owner.
 /// </summary>
 public void Pause() => Release();
 public void Remove(string id) {
  if (!members.ContainsKey(id)) return;
  // The finally makes sure the member is removed and the others are notified even if sending the
  // release packet throws.
  try { if (owner == id) Release(); }
  finally { if (owner == id) owner = null; members.Remove(id); Publish(); }
 }
 /// <summary>
 /// Forwards a fixed packet under the current owner's id; nothing is sent when there is no owner.
 /// </summary>
 private void Release() { if (owner is not null) apply(owner, RemoteInput.Packet(6, 0, 0, 0)); }
 private void Publish() {
  // Each member learns whether it is owner, the total member count, and the owner's name, or ""
  // when no one owns control.
  var controller = owner is not null && members.TryGetValue(owner, out var member) ? member.Name : "";
  foreach (var (id, item) in members) item.Notify(new HostControlState(id == owner, members.Count, controller));
 }
}
/// <summary>
/// Counts participants by id: the first join captures lock state and the last leave restores it.
/// The semaphore keeps capture and restore from overlapping.
/// </summary>
public sealed class HostSessionLifetime {
 private readonly Func<SessionLockRestore>? capture;
 private readonly SemaphoreSlim gate = new(1, 1);
 private readonly HashSet<string> participants = [];
 private SessionLockRestore? restore;
 public HostSessionLifetime(Func<SessionLockRestore>? capture = null) => this.capture = capture;
 public async Task JoinAsync(string id) {
  await gate.WaitAsync().ConfigureAwait(false);
  try {
   if (participants.Contains(id)) throw new InvalidOperationException("Session already registered.");
   if (participants.Count == 0) restore = (capture ?? SessionLockRestore.Capture)();
   participants.Add(id);
  } finally { gate.Release(); }
 }
 public async Task LeaveAsync(string id) {
  await gate.WaitAsync().ConfigureAwait(false);
  try {
   // Returns for an unknown id or while others remain. Restore is awaited inside the gate, so a
   // new first join waits until it finishes.
   if (!participants.Remove(id) || participants.Count != 0) return;
   var lease = restore;
   restore = null;
   if (lease is not null) await lease.RestoreAsync().ConfigureAwait(false);
  } finally { gate.Release(); }
 }
}
/// <summary>
/// Moves the calling thread to the desktop currently receiving input, and Dispose moves it back to
/// the thread's earlier desktop. Both steps act on the calling thread, so Dispose must run there
/// too.
/// </summary>
public sealed class InputDesktopBinding : IDisposable {
 [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
 [DllImport("user32.dll")] private static extern nint GetThreadDesktop(uint thread);
 [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
 [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint desktop);
 [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
 [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool GetUserObjectInformation(nint handle, int index, System.Text.StringBuilder value, int length, out int needed);
 /// <summary>
 /// Field initializers run before the constructor body, so the earlier desktop is recorded before
 /// the switch.
 /// </summary>
 private readonly nint original = GetThreadDesktop(GetCurrentThreadId());
 private readonly nint desktop;
 public string Name { get; }
 public InputDesktopBinding() {
  desktop = OpenInputDesktop(0, false, 0x0001 | 0x0002 | 0x0020 | 0x0040 | 0x0080 | 0x0100);
  if (desktop == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
  // The error code is read before CloseDesktop so that call cannot overwrite it.
  if (!SetThreadDesktop(desktop)) { var error = Marshal.GetLastWin32Error(); CloseDesktop(desktop); throw new Win32Exception(error); }
  Name = ReadName(desktop);
 }
 /// <summary>
 /// Returns false when the input desktop cannot be opened; otherwise compares its name with the one
 /// read at binding.
 /// </summary>
 public bool IsCurrent() {
  var current = OpenInputDesktop(0, false, 0x0001);
  if (current == 0) return false;
  try { return Name == ReadName(current); }
  finally { CloseDesktop(current); }
 }
 public void Dispose() { SetThreadDesktop(original); CloseDesktop(desktop); }
 private static string ReadName(nint desktop) {
  var value = new System.Text.StringBuilder(256);
  // The length is in bytes: 256 characters times 2 is 512. A longer value throws.
  if (!GetUserObjectInformation(desktop, 2, value, value.Capacity * 2, out _)) throw new Win32Exception();
  return value.ToString();
 }
}
/// <summary>
/// Reports a run of Win32Exception failures once through blocked and the next success once through
/// recovered. Fail, fail, succeed gives one blocked call and one recovered call. Other exceptions
/// pass through unchanged.
/// </summary>
public sealed class InputDispatch(Action<byte[]> apply, Action<Win32Exception> blocked, Action recovered) {
 private bool denied;
 public void Apply(byte[] packet) {
  try {
   apply(packet);
   if (denied) { denied = false; recovered(); }
  } catch (Win32Exception error) {
   if (!denied) blocked(error);
   denied = true;
  }
 }
}
public static class NativeWorker {
 [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
 /// <summary>
 /// Runs the action on a new background MTA thread and completes the task when it ends.
 /// OperationCanceledException yields a cancelled task; any other exception faults it. Asynchronous
 /// continuations keep awaiting code off this thread, and a background thread does not keep the
 /// process alive.
 /// </summary>
 public static Task Run(Action action) {
  var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  var thread = new Thread(() => { try { SetThreadDpiAwarenessContext(new nint(-4)); action(); completion.TrySetResult(); } catch (OperationCanceledException) { completion.TrySetCanceled(); } catch (Exception error) { completion.TrySetException(error); } }) { IsBackground = true, Name = "VELRILOR desktop session" };
  thread.SetApartmentState(ApartmentState.MTA); thread.Start(); return completion.Task;
 }
}

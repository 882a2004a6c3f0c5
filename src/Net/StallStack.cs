/*
 * Samples where the main thread is stuck during a long stall and writes a stack listing to NetDiag
 * on 64-bit Windows. Init runs once on the thread to be watched and keeps a handle to it, the top
 * of its stack, an aligned context buffer and the Mono root domain. Probe is called from elsewhere
 * with a stall id and its length, and decides whether to sample now. Capture briefly suspends the
 * thread, reads its instruction and stack pointers, then scans the stack copy for words that look
 * like return addresses. Describe resolves each word to a JIT-compiled Mono method, or to a native
 * module export found by parsing the loaded PE images.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using HarmonyLib;

namespace LorviNex.Net;

internal static class StallStack {
  /// <summary>
  /// Probe schedule in seconds of stall: the first sample at 10, then 11, 30, and every 60 after
  /// that.
  /// </summary>
  const double FirstProbe = 10.0, SecondProbe = 11.0, ThirdProbe = 30.0, Repeat = 60.0;
  const int MaxScanBytes = 512 * 1024;
  const int MaxFrames = 64;
  /// <summary>
  /// The flags value is written into the context buffer before GetThreadContext to choose which
  /// register groups get filled; ContextSize is the byte size reserved for that buffer.
  /// </summary>
  const int ContextSize = 1232, ContextControlInteger = (1 << 20) | 1 | 2;

  static bool _ready;
  static IntPtr _thread;
  static ulong _stackHigh;
  /// <summary>
  /// _ctxRaw is the unaligned allocation and _ctx is the 16-byte-aligned address inside it that is
  /// passed to the API.
  /// </summary>
  static IntPtr _ctxRaw, _ctx;
  static IntPtr _domain;
  static byte[] _buf;
  static int _busy;
  /// <summary>
  /// Per-stall state: a new beat value resets the probe count and schedule.
  /// </summary>
  static long _probeBeat;
  static int _probes;
  static double _nextAt;
  /// <summary>
  /// RIP from probe 1 of the current stall, used to tell later probes whether the thread has moved.
  /// </summary>
  static ulong _firstRip;
  /// <summary>
  /// PE parsing results keyed by module base, so each loaded image is parsed only once.
  /// </summary>
  static readonly Dictionary<ulong, Mod> ModCache = new Dictionary<ulong, Mod>();
  static Mod[] _mods = new Mod[0];

  const string Mono = "mono-2.0-bdwgc.dll";

  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenThread(uint access, bool inherit, uint threadId);
  [DllImport("kernel32.dll", SetLastError = true)] static extern uint SuspendThread(IntPtr thread);
  [DllImport("kernel32.dll", SetLastError = true)] static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetThreadContext(IntPtr thread, IntPtr context);
  [DllImport("kernel32.dll")] static extern void GetCurrentThreadStackLimits(out IntPtr low, out IntPtr high);
  [DllImport("kernel32.dll", SetLastError = true)] static extern bool K32EnumProcessModules(IntPtr process, [Out] IntPtr[] modules, uint cb, out uint needed);
  [DllImport("kernel32.dll", SetLastError = true)] static extern bool K32GetModuleInformation(IntPtr process, IntPtr module, out ModuleInfo info, uint cb);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint K32GetModuleBaseNameW(IntPtr process, IntPtr module, StringBuilder name, uint size);

  [StructLayout(LayoutKind.Sequential)]
  struct ModuleInfo { public IntPtr BaseOfDll; public uint SizeOfImage; public IntPtr EntryPoint; }

  [DllImport(Mono)] static extern IntPtr mono_get_root_domain();
  [DllImport(Mono)] static extern IntPtr mono_jit_info_table_find(IntPtr domain, IntPtr addr);
  [DllImport(Mono)] static extern IntPtr mono_jit_info_get_code_start(IntPtr ji);
  [DllImport(Mono)] static extern IntPtr mono_jit_info_get_method(IntPtr ji);
  [DllImport(Mono)] static extern IntPtr mono_method_get_name(IntPtr method);
  [DllImport(Mono)] static extern IntPtr mono_method_get_class(IntPtr method);
  [DllImport(Mono)] static extern IntPtr mono_class_get_name(IntPtr klass);
  [DllImport(Mono)] static extern IntPtr mono_class_get_namespace(IntPtr klass);
  [DllImport(Mono)] static extern IntPtr mono_class_get_nesting_type(IntPtr klass);

  /// <summary>
  /// Must be called on the thread to be sampled, because both the thread handle and the stack
  /// limits are taken from the calling thread. _ready stays false on other platforms, on 32-bit, or
  /// if any step fails.
  /// </summary>
  internal static void Init() {
    try {
      if (Environment.OSVersion.Platform != PlatformID.Win32NT || IntPtr.Size != 8) return;
      _thread = OpenThread(THREAD_SUSPEND_RESUME | THREAD_GET_CONTEXT | THREAD_QUERY_INFORMATION, false, GetCurrentThreadId());
      if (_thread == IntPtr.Zero) return;
      GetCurrentThreadStackLimits(out var low, out var high);
      _stackHigh = (ulong)high.ToInt64();
      _ctxRaw = Marshal.AllocHGlobal(ContextSize + 16);
      // Rounds up to a multiple of 16 inside the 16 spare bytes. For example, a raw address ending
      // in 0x08 gives 0x08+15=0x17, and masking that yields 0x10.
      _ctx = new IntPtr((_ctxRaw.ToInt64() + 15) & ~(long)15);
      _domain = mono_get_root_domain();
      _buf = new byte[MaxScanBytes];
      _ready = _stackHigh != 0 && _domain != IntPtr.Zero;
    } catch (Exception ex) {
      _ready = false;
      NetDiag.Line("Stillstand-Stapel nicht verfügbar: " + ex.GetType().Name + " " + ex.Message);
    }
  }

  internal static void Probe(long beat, double gap) {
    if (!_ready) return;
    // Lets only one caller sample at a time; a concurrent call returns at once instead of waiting.
    if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
    try {
      if (beat != _probeBeat) { _probeBeat = beat; _probes = 0; _nextAt = FirstProbe; }
      if (gap < _nextAt) return;
      _probes++;
      // Trace: probe 1 sets the next time to 11, probe 2 sets it to 30, probe 3 sets it to
      // 30+60=90, and probe 4 sets it to 150.
      _nextAt = _probes == 1 ? SecondProbe : _probes == 2 ? ThirdProbe : _nextAt + Repeat;
      Capture(gap, _probes);
    } catch (Exception ex) {
      // Any exception turns sampling off for the rest of the run.
      _ready = false;
      NetDiag.Line("Stillstand-Stapel abgeschaltet: " + ex.GetType().Name + " " + ex.Message);
    } finally {
      Interlocked.Exchange(ref _busy, 0);
    }
  }

  /// <summary>
  /// The thread stays suspended only for GetThreadContext. The stack is read after ResumeThread, so
  /// the copied words can already be stale, which the log line admits.
  /// </summary>
  static void Capture(double gap, int probe) {
    Marshal.WriteInt32(_ctx, 48, ContextControlInteger);
    if (SuspendThread(_thread) == 0xFFFFFFFF) {
      NetDiag.Line("Stillstand-Stapel: Hauptthread ließ sich nicht anhalten (Fehler " + Marshal.GetLastWin32Error() + ").");
      return;
    }
    bool ok = GetThreadContext(_thread, _ctx);
    ResumeThread(_thread);
    if (!ok) {
      NetDiag.Line("Stillstand-Stapel: Hauptthread nicht lesbar (Fehler " + Marshal.GetLastWin32Error() + ").");
      return;
    }
    // Offsets 248 and 152 in the context buffer are read as RIP and RSP.
    ulong rip = (ulong)Marshal.ReadInt64(_ctx, 248);
    ulong rsp = (ulong)Marshal.ReadInt64(_ctx, 152);
    if (probe == 1) _firstRip = rip;

    LoadModules();
    var frames = new List<string> { "RIP " + (Describe(rip, false) ?? $"0x{rip:X} (unbekannt)") };
    int scanLen = 0;
    if (rsp != 0 && rsp < _stackHigh) {
      ulong span = _stackHigh - rsp;
      // Scans from RSP up to the stack top, capped at 512 KB and rounded down to whole 8-byte
      // words. For example, a span of 74573 bytes becomes 74568.
      scanLen = (int)((span < MaxScanBytes ? span : MaxScanBytes) & ~7UL);
      Marshal.Copy(new IntPtr((long)rsp), _buf, 0, scanLen);
      string last = null;
      for (int i = 0; i < scanLen && frames.Count < MaxFrames; i += 8) {
        ulong v = BitConverter.ToUInt64(_buf, i);
        // Small values cannot be code addresses and are skipped cheaply.
        if (v < 0x10000) continue;
        string d = Describe(v, true);
        // Repeats of the same description in a row are collapsed into a single line.
        if (d == null || d == last) continue;
        frames.Add($"+{i:X5} {d}");
        last = d;
      }
    }
    string rel = probe == 1 ? "" : rip == _firstRip ? ", RIP wie Probe 1 (wartet)" : ", RIP anders als Probe 1 (rechnet)";
    NetDiag.Line($"Stillstand-Stapel, Probe {probe}: Hauptthread steht seit {gap:0.0} s{rel} – {frames.Count - 1} Rücksprung-Kandidaten aus {scanLen / 1024} KB Stapel (Scan, oben = innen, alte Werte möglich):");
    foreach (var f in frames) NetDiag.Line("  " + f);
  }

  /// <summary>
  /// Managed JIT code is tried first, and native modules are searched only when no method matches.
  /// RIP is described with requireCall false because it is the current instruction, not a return
  /// address.
  /// </summary>
  static string Describe(ulong v, bool requireCall) {
    IntPtr ji = mono_jit_info_table_find(_domain, new IntPtr((long)v));
    if (ji != IntPtr.Zero) {
      ulong codeStart = (ulong)mono_jit_info_get_code_start(ji).ToInt64();
      if (requireCall && !AfterCall(v, codeStart)) return null;
      return $"[M] {MethodName(mono_jit_info_get_method(ji))} +0x{v - codeStart:X}";
    }
    var mod = FindModule(v);
    if (mod == null || !mod.InExec(v, out ulong nativeStart)) return null;
    if (requireCall && !AfterCall(v, nativeStart)) return null;
    return "[N] " + mod.Symbol(v);
  }

  /// <summary>
  /// Builds names such as Ns.Outer/Inner:Method. The namespace comes from the outermost enclosing
  /// class, because klass is advanced along the nesting chain.
  /// </summary>
  static string MethodName(IntPtr method) {
    if (method == IntPtr.Zero) return "?";
    string name = Marshal.PtrToStringAnsi(mono_method_get_name(method)) ?? "?";
    IntPtr klass = mono_method_get_class(method);
    if (klass == IntPtr.Zero) return name;
    string cls = Marshal.PtrToStringAnsi(mono_class_get_name(klass)) ?? "?";
    for (IntPtr outer = mono_class_get_nesting_type(klass); outer != IntPtr.Zero; outer = mono_class_get_nesting_type(outer)) {
      cls = (Marshal.PtrToStringAnsi(mono_class_get_name(outer)) ?? "?") + "/" + cls;
      klass = outer;
    }
    string ns = Marshal.PtrToStringAnsi(mono_class_get_namespace(klass));
    return (string.IsNullOrEmpty(ns) ? "" : ns + ".") + cls + ":" + name;
  }

  // True when the bytes just before v look like the end of a call instruction.
  static bool AfterCall(ulong v, ulong min) {
    int Byte(int k) { return (ulong)v - (ulong)k < min ? -1 : Marshal.ReadByte(new IntPtr((long)v - k)); }
    bool CallModRm(int op, int modrm) { return op == 0xFF && modrm >= 0 && ((modrm >> 3) & 7) == 2; }
    if (Byte(5) == 0xE8) return true;
    if (Byte(6) == 0xFF && Byte(5) == 0x15) return true;
    if (CallModRm(Byte(2), Byte(1)) && (Byte(1) >> 6) == 3) return true;
    if (CallModRm(Byte(3), Byte(2))) return true;
    if (CallModRm(Byte(4), Byte(3))) return true;
    if (CallModRm(Byte(6), Byte(5))) return true;
    if (CallModRm(Byte(7), Byte(6))) return true;
    return false;
  }

  /// <summary>
  /// Binary search over [Base, End) ranges, which relies on LoadModules leaving _mods sorted by
  /// base.
  /// </summary>
  static Mod FindModule(ulong v) {
    int lo = 0, hi = _mods.Length - 1;
    while (lo <= hi) {
      int mid = (lo + hi) / 2;
      var m = _mods[mid];
      if (v < m.Base) hi = mid - 1;
      else if (v >= m.End) lo = mid + 1;
      else return m;
    }
    return null;
  }

  /// <summary>
  /// Runs on every capture to pick up modules loaded since the last one. If enumeration fails, the
  /// previous _mods array is kept, and at most 1024 modules are considered.
  /// </summary>
  static void LoadModules() {
    var p = GetCurrentProcess();
    var mods = new IntPtr[1024];
    if (!K32EnumProcessModules(p, mods, (uint)(mods.Length * IntPtr.Size), out var needed)) return;
    int count = Math.Min(mods.Length, (int)(needed / (uint)IntPtr.Size));
    var list = new List<Mod>(count);
    var name = new StringBuilder(260);
    for (int i = 0; i < count; i++) {
      ulong b = (ulong)mods[i].ToInt64();
      Mod mod;
      if (!ModCache.TryGetValue(b, out mod)) {
        // Modules whose information or PE header cannot be read are left out of this list and are
        // not cached, so they are tried again next time.
        if (!K32GetModuleInformation(p, mods[i], out var info, (uint)Marshal.SizeOf<ModuleInfo>())) continue;
        name.Length = 0;
        K32GetModuleBaseNameW(p, mods[i], name, (uint)name.Capacity);
        mod = ReadPe(b, info.SizeOfImage, name.ToString());
        if (mod == null) continue;
        ModCache[b] = mod;
      }
      list.Add(mod);
    }
    list.Sort((x, y) => x.Base.CompareTo(y.Base));
    _mods = list.ToArray();
  }

  sealed class Mod {
    internal ulong Base, End;
    internal string Name;
    internal ulong[] ExecStart;
    internal ulong[] ExecEnd;
    internal uint[] ExpRva;
    internal string[] ExpName;

    /// <summary>
    /// Returns the start of the executable section holding v. The first 8 bytes of each section are
    /// not counted as a match.
    /// </summary>
    internal bool InExec(ulong v, out ulong start) {
      for (int i = 0; i < ExecStart.Length; i++) {
        if (v >= ExecStart[i] + 8 && v < ExecEnd[i]) { start = ExecStart[i]; return true; }
      }
      start = 0;
      return false;
    }

    /// <summary>
    /// Picks the nearest export at or below v's offset, which needs ExpRva sorted ascending. If
    /// that export is more than 128 KB away, only the module offset is printed.
    /// </summary>
    internal string Symbol(ulong v) {
      uint rva = (uint)(v - Base);
      int lo = 0, hi = ExpRva.Length - 1, best = -1;
      while (lo <= hi) {
        int mid = (lo + hi) / 2;
        if (ExpRva[mid] <= rva) { best = mid; lo = mid + 1; }
        else hi = mid - 1;
      }
      if (best >= 0 && rva - ExpRva[best] < 128 * 1024) return $"{Name}!{ExpName[best]}+0x{rva - ExpRva[best]:X} (+0x{rva:X})";
      return $"{Name}+0x{rva:X}";
    }
  }

  static Mod ReadPe(ulong b, uint size, string name) {
    var exec = new List<ulong>();
    var unload = new List<ulong>();
    var exports = new List<Tuple<uint, string>>();
    IntPtr module = new IntPtr((long)b);
    // Reads PE headers from the mapped image: the NT header offset at 0x3C, then the signature,
    // section count, optional header size and magic, where 0x20B marks PE32+.
    int e_lfanew = Marshal.ReadInt32(module, 0x3C);
    if (Marshal.ReadInt32(module, e_lfanew) != 0x4550) return null;
    int sections = Marshal.ReadInt16(module, e_lfanew + 6) & 0xFFFF;
    int optSize = Marshal.ReadInt16(module, e_lfanew + 20) & 0xFFFF;
    bool pe64 = (Marshal.ReadInt16(module, e_lfanew + 24) & 0xFFFF) == 0x20B;
    int nt = e_lfanew + 24;
    int p = nt + optSize;
    // Section headers are 40 bytes each; only sections with the execute flag are kept.
    for (int i = 0; i < sections; i++, p += 40) {
      uint vsize = (uint)Marshal.ReadInt32(module, p + 8);
      uint vaddr = (uint)Marshal.ReadInt32(module, p + 12);
      uint flags = (uint)Marshal.ReadInt32(module, p + 36);
      if ((flags & 0x20000000) == 0) continue;
      exec.Add(b + vaddr);
      unload.Add(b + vaddr + vsize);
    }
    // The export data directory sits at a different offset in the optional header for PE32+ than
    // for PE32.
    int expDir = nt + (pe64 ? 0x70 : 0x60);
    uint expRva = (uint)Marshal.ReadInt32(module, expDir);
    uint expSize = (uint)Marshal.ReadInt32(module, expDir + 4);
    if (expRva != 0 && expRva < size) {
      IntPtr e = new IntPtr((long)b + expRva);
      // Export directory fields hold the name count and the addresses of the function, name and
      // ordinal tables. Each name is turned into a function address through its ordinal, and at
      // most 20000 names are read.
      int named = Marshal.ReadInt32(e, 0x18);
      uint funcs = (uint)Marshal.ReadInt32(e, 0x1C);
      uint names = (uint)Marshal.ReadInt32(e, 0x20);
      uint ordinals = (uint)Marshal.ReadInt32(e, 0x24);
      for (int i = 0; i < named && i < 20000; i++) {
        uint n = (uint)Marshal.ReadInt32(new IntPtr((long)b + names + 4 * (uint)i));
        int ord = Marshal.ReadInt16(new IntPtr((long)b + ordinals + 2 * (uint)i)) & 0xFFFF;
        uint f = (uint)Marshal.ReadInt32(new IntPtr((long)b + funcs + 4 * (uint)ord));
        if (f >= expRva && f < expRva + expSize) continue; // Forwarder, kein Code in diesem Modul.
        exports.Add(Tuple.Create(f, Marshal.PtrToStringAnsi(new IntPtr((long)b + n)) ?? "?"));
      }
    }
    exports.Sort((a, c) => a.Item1.CompareTo(c.Item1));
    return new Mod {
      Base = b, End = b + size, Name = name,
      ExecStart = exec.ToArray(), ExecEnd = unload.ToArray(),
      ExpRva = exports.ConvertAll(x => x.Item1).ToArray(),
      ExpName = exports.ConvertAll(x => x.Item2).ToArray(),
    };
  }

  /// <summary>
  /// Access rights requested in Init for suspending, resuming and reading the thread's context.
  /// </summary>
  const uint THREAD_SUSPEND_RESUME = 0x0002, THREAD_GET_CONTEXT = 0x0008, THREAD_QUERY_INFORMATION = 0x0040;
}

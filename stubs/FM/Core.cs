// Stand-in for FM.IceLink's core: delegates, futures and promises, logging, threads, licence and DTLS certificate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace FM
{
    /// <summary>Placeholder: the app only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace FM.IceLink
{
    public delegate void Action0();
    public delegate void Action1<T>(T p);
    public delegate void Action2<T1, T2>(T1 p1, T2 p2);
    public delegate R Function0<R>();
    public delegate R Function1<T, R>(T p);

    public enum FutureState { Pending, Resolved, Rejected }

    /// <summary>A result that arrives later; callbacks run on the thread that settles it, or at once if it is settled.</summary>
    public class Future<T>
    {
        private readonly object sync = new object();
        private List<Action> callbacks = new List<Action>();
        private T result;
        private Exception exception;

        public FutureState State { get; private set; }

        protected bool Settle(FutureState state, T value, Exception ex)
        {
            List<Action> todo;
            lock (sync)
            {
                if (State != FutureState.Pending) return false;
                State = state; result = value; exception = ex;
                todo = callbacks; callbacks = null;
            }
            foreach (var a in todo) a();
            return true;
        }

        private void OnSettled(Action a)
        {
            lock (sync)
            {
                if (State == FutureState.Pending) { callbacks.Add(a); return; }
            }
            a();
        }

        public Future<T> Then(Action1<T> onResolve)
        {
            var p = new Promise<T>();
            OnSettled(() =>
            {
                if (State == FutureState.Rejected) { p.Reject(exception); return; }
                try { onResolve(result); p.Resolve(result); }
                catch (Exception ex) { p.Reject(ex); }
            });
            return p;
        }

        public Future<R> Then<R>(Function1<T, Future<R>> onResolve)
        {
            return Then(onResolve, null);
        }

        public Future<R> Then<R>(Function1<T, Future<R>> onResolve, Action1<Exception> onReject)
        {
            var p = new Promise<R>();
            OnSettled(() =>
            {
                if (State == FutureState.Rejected)
                {
                    onReject?.Invoke(exception);
                    p.Reject(exception);
                    return;
                }
                try
                {
                    var next = onResolve(result);
                    if (next == null) p.Resolve(default(R));
                    else next.OnSettled(() => { if (next.State == FutureState.Resolved) p.Resolve(next.result); else p.Reject(next.exception); });
                }
                catch (Exception ex) { p.Reject(ex); }
            });
            return p;
        }

        public Future<T> Fail(Action1<Exception> onReject)
        {
            var p = new Promise<T>();
            OnSettled(() =>
            {
                if (State == FutureState.Resolved) { p.Resolve(result); return; }
                onReject(exception);
                p.Reject(exception);
            });
            return p;
        }
    }

    public class Promise<T> : Future<T>
    {
        public bool Resolve(T result) { return Settle(FutureState.Resolved, result, null); }

        public bool Reject(Exception exception) { return Settle(FutureState.Rejected, default(T), exception); }

        public static Future<R> ResolveNow<R>(R result)
        {
            var p = new Promise<R>();
            p.Resolve(result);
            return p;
        }

        /// <summary>Runs the function; what it throws becomes a rejected future.</summary>
        public static Future<R> WrapPromise<R>(Function0<Future<R>> function)
        {
            try { return function(); }
            catch (Exception ex) { var p = new Promise<R>(); p.Reject(ex); return p; }
        }
    }

    /// <summary>
    /// This stub knows only three levels, while IceLink's LogLevel has more, such as Info and
    /// Fatal.
    /// </summary>
    public enum LogLevel { Debug, Warn, Error }

    public abstract class LogProvider
    {
        protected LogProvider(LogLevel level) { Level = level; }
        public LogLevel Level { get; set; }
        public abstract void Write(LogLevel level, string message, Exception ex);
    }

    public class ConsoleLogProvider : LogProvider
    {
        public ConsoleLogProvider(LogLevel level) : base(level) { }

        public override void Write(LogLevel level, string message, Exception ex)
        {
            Console.Error.WriteLine("[FM " + level + "] " + message + (ex == null ? "" : " " + ex));
        }
    }

    /// <summary>Writes through Provider what is at or above both LogLevel and the provider's level.</summary>
    public static class Log
    {
        public static LogProvider Provider { get; set; }
        public static LogLevel LogLevel { get; set; } = LogLevel.Debug;

        private static void Write(LogLevel level, string message, Exception ex)
        {
            var p = Provider;
            if (p != null && level >= LogLevel && level >= p.Level) p.Write(level, message, ex);
        }

        public static void Debug(string message, Exception ex = null) { Write(LogLevel.Debug, message, ex); }
        public static void Warn(string message) { Write(LogLevel.Warn, message, null); }
        public static void Error(string message, Exception ex = null) { Write(LogLevel.Error, message, ex); }
    }

    /// <summary>No licensing service stands behind this stand-in, so no key is accepted.</summary>
    public static class License
    {
        public static void SetKey(string key)
        {
            throw new Exception("The licence key could not be verified.");
        }
    }

    public class Randomizer
    {
        private readonly Random random = new Random();
        public int Next(int minValue, int maxValue) { return random.Next(minValue, maxValue); }
    }

    public static class ManagedThread
    {
        public static void Dispatch(Action0 action) { ThreadPool.QueueUserWorkItem(_ => action()); }
        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }
    }

    public class ManagedCondition { }

    public static class ParseAssistant
    {
        public static int ParseIntegerValue(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
    }

    /// <summary>A self-signed certificate for the connections' DTLS.</summary>
    public class DtlsCertificate
    {
        internal X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// IceLink's connections present this certificate in their DTLS handshake; this stub's
        /// connections only store it in LocalDtlsCertificate and never use it.
        /// </summary>
        public static DtlsCertificate GenerateCertificate()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=" + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256);
                return new DtlsCertificate { Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)) };
            }
        }
    }
}

/*
 * Wraps the nine-slot object array passed in by the host in a typed context, then hands that
 * context to the action entry point. Each member reads one fixed slot and casts it, so the slot
 * order is the whole contract between host and program.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PatentRuntime {
    public sealed class IStepContext {
        private readonly object[] bridge;

        /// <summary>
        /// Keeps the array reference as given and checks nothing, so a slot holding the wrong
        /// delegate type fails with an invalid cast only when its member is first used.
        /// </summary>
        public IStepContext(object[] value) {
            bridge = value;
        }

        public object NativeContext {
            get { return bridge[0]; }
        }

        public string ActionId {
            get { return (string)bridge[1]; }
        }

        public object ActionTrigger {
            get { return bridge[2]; }
        }

        public object GetVarValue(string key) {
            return ((Func<string, object>)bridge[3]).Invoke(key);
        }

        public void SetVarValue(string key, object value) {
            ((Action<string, object>)bridge[4]).Invoke(key, value);
        }

        public IDictionary<string, object> RunSp(string name, IDictionary<string, object> args) {
            return ((Func<string, IDictionary<string, object>, IDictionary<string, object>>)bridge[5])
                .Invoke(name, args);
        }

        public void WriteCache(string key, object value, int seconds) {
            ((Action<string, object, int>)bridge[6]).Invoke(key, value, seconds);
        }

        public object RemoveCache(string key) {
            return ((Func<string, object>)bridge[7]).Invoke(key);
        }

        /// <summary>
        /// Slot 8 also receives the fallback. If the returned value is not a T, including null, the
        /// fallback is returned instead.
        /// </summary>
        public T ReadCache<T>(string key, T fallback) {
            object value = ((Func<string, object, object>)bridge[8]).Invoke(key, fallback);
            if (value is T) {
                return (T)value;
            }
            return fallback;
        }
    }

    public static class PackageApi {
        public static Task<string> Execute(object[] bridge) {
            // Only the length is checked. Nine slots match the indices 0 to 8 that the context
            // reads.
            if (bridge == null || bridge.Length != 9) {
                throw new InvalidOperationException("主程序与启动器协议不匹配。");
            }
            return ProgramCore.ActionEntry.Exec(new IStepContext(bridge));
        }
    }
}

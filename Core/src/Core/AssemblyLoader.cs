using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Velbezo
{
    public class AssemblyLoader
    {
        public List<object> objlist = new List<object>();

        /// <summary>
        /// The assembly is loaded from bytes rather than by path. Any load or type-load failure
        /// returns null, and the caller skips the file. Errors print only when Core.debug is set.
        /// </summary>
        public Type[] Load(string fileName)
        {
            Byte[] buffer;

            // ファイルに書き込まれた実行可能ファイルをバイナリ配列に読み込み
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                buffer = new Byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
            }

            // アセンブリのロード
            Assembly asm = null;

            try {
                asm = Assembly.Load(buffer);
            }
            catch (Exception ex) {
                if (Core.debug) {
                    Console.WriteLine("Assembly.Load():{0}", ex.Message);
                }
                return null;
            }

            // クラスのリストを返す
            try {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex) {
                if (Core.debug) {
                    Console.WriteLine("Assembly.GetTypes():{0}", ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Every .dll in the working directory is scanned. Each type with a public instance method
        /// named Load gets a parameterless instance, and Load(core) is called on it.
        /// </summary>
        public void LoadAssembly(ICore core)
        {
            // The list is cleared so repeated scans do not keep older instances.
            objlist.Clear();

            string[] asmfiles = System.IO.Directory.GetFiles(".", "*.dll");

            foreach(var file in asmfiles) {

                Type[] asmTypes = Load(file);

                if (asmTypes != null) {
                    // 見つかった型を読み込み
                    foreach (Type type in asmTypes) {

                        // Loadメソッドの有無を調べる
                        MemberInfo[] pluginMethod = type.GetMember("Load", System.Reflection.MemberTypes.Method, BindingFlags.Instance | BindingFlags.Public);
                        if(pluginMethod.Length > 0) {
                            foreach (MemberInfo method in pluginMethod) {
                                // リフレクションでインスタンスを生成
                                try {
                                    object tmp = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);
                                    // Plugins get the Core before Core subscribes its own
                                    // Response. Handlers they add to onConnect therefore run first
                                    // and can set handled to take over a request.
                                    type.InvokeMember("Load", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, tmp, new object[] { core });
                                    objlist.Add(tmp);
                                    // One instance per type, even when Load has overloads.
                                    break;
                                }
                                catch (Exception ex) {
                                    if (Core.debug) {
                                        Console.WriteLine("{0}.Load():{1}", type.FullName, ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

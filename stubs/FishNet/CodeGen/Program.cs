// Stand-in for FishNet's code generation: the part of it this project needs, as a post-build IL step on the
// game assembly (Mono.Cecil). At the top of every [ServerRpc], [ObserversRpc] and [TargetRpc] method it puts a
// call to FishNet.Object.RpcGate that returns early where FishNet would not deliver the call, and for a ServerRpc
// whose last parameter is an optional NetworkConnection (`NetworkConnection caller = null`) it sets that
// argument, when null, to the local client's connection, as FishNet fills in the caller. Before that, these and
// every [Replicate] and [Reconcile] method first hand RpcGate.Route their arguments, which sends the call on (to the
// server, to clients of other processes, or to the next frame when asked during the OnGUI pass) and returns when
// it is not to run here. A marker type keeps an assembly from being patched twice.
// Usage: FishNet.CodeGen <assembly.dll> [reference folder ...]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace FishNet.CodeGen
{
    public static class Program
    {
        const string Marker = "<FishNetStandIn>CodeGenDone";
        const string Connection = "FishNet.Connection.NetworkConnection";

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: FishNet.CodeGen <assembly.dll> [reference folder ...]");
                return 2;
            }
            try
            {
                string result = Patch(args[0], args.Skip(1).ToArray());
                Console.WriteLine($"FishNet.CodeGen: {Path.GetFileName(args[0])}: {result}");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"FishNet.CodeGen: error: {e}");
                return 1;
            }
        }

        public static string Patch(string path, string[] referenceFolders)
        {
            string pdbPath = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdbPath);
            using var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
            foreach (var folder in referenceFolders.Where(Directory.Exists)) resolver.AddSearchDirectory(folder);

            var read = new ReaderParameters { AssemblyResolver = resolver, InMemory = true, ReadSymbols = symbols };
            if (symbols)
            {
                read.SymbolReaderProvider = new PortablePdbReaderProvider();
                read.SymbolStream = new MemoryStream(File.ReadAllBytes(pdbPath));
            }
            using var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), read);
            var module = assembly.MainModule;
            if (module.Types.Any(t => t.FullName == Marker)) return "already patched";

            var fishNet = module.AssemblyReferences.FirstOrDefault(a => a.Name == "FishNet");
            if (fishNet == null) return "does not reference FishNet";
            var gate = new TypeReference("FishNet.Object", "RpcGate", module, fishNet);
            var connection = new TypeReference("FishNet.Connection", "NetworkConnection", module, fishNet);
            MethodReference Gate(string name, TypeReference returns, params TypeReference[] parameters)
            {
                var m = new MethodReference(name, returns, gate) { HasThis = false };
                foreach (var p in parameters) m.Parameters.Add(new ParameterDefinition(p));
                return module.ImportReference(m);
            }
            var serverGate = Gate("ServerRpc", module.TypeSystem.Boolean, module.TypeSystem.Object);
            var observersGate = Gate("ObserversRpc", module.TypeSystem.Boolean, module.TypeSystem.Object, module.TypeSystem.Boolean);
            var targetGate = Gate("TargetRpc", module.TypeSystem.Boolean, module.TypeSystem.Object, connection);
            var caller = Gate("Caller", connection);
            var handle = new TypeReference("System", "RuntimeMethodHandle", module, module.TypeSystem.CoreLibrary, true);
            var route = Gate("Route", module.TypeSystem.Boolean, module.TypeSystem.Object, handle, new ArrayType(module.TypeSystem.Object));

            int rpcs = 0, callers = 0;
            foreach (var type in module.GetTypes())
                foreach (var method in type.Methods)
                {
                    if (!method.HasBody || method.IsStatic) continue;
                    var rpc = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Namespace == "FishNet.Object"
                        && a.AttributeType.Name is "ServerRpcAttribute" or "ObserversRpcAttribute" or "TargetRpcAttribute" or "ReplicateAttribute" or "ReconcileAttribute");
                    if (rpc == null) continue;

                    var body = method.Body;
                    body.SimplifyMacros();
                    var il = body.GetILProcessor();
                    var first = body.Instructions[0];
                    void Before(Instruction i) => il.InsertBefore(first, i);
                    bool gated = rpc.AttributeType.Name is not ("ReplicateAttribute" or "ReconcileAttribute");

                    var last = method.Parameters.LastOrDefault();
                    bool fillsCaller = rpc.AttributeType.Name == "ServerRpcAttribute" && last != null && last.IsOptional
                        && last.ParameterType.FullName == Connection;
                    var afterGate = fillsCaller ? il.Create(OpCodes.Ldarg, last) : first;

                    switch (rpc.AttributeType.Name)
                    {
                        case "ServerRpcAttribute":
                            Before(il.Create(OpCodes.Ldarg_0));
                            Before(il.Create(OpCodes.Call, serverGate));
                            break;
                        case "ObserversRpcAttribute":
                            // Only ExcludeOwner is read from the attribute and passed to the gate.
                            // FishNet's ObserversRpcAttribute has further options, such as
                            // BufferLast and RunLocally, that this step never reads.
                            bool excludeOwner = rpc.Properties.Concat(rpc.Fields).Any(p => p.Name == "ExcludeOwner" && p.Argument.Value is true);
                            Before(il.Create(OpCodes.Ldarg_0));
                            Before(il.Create(excludeOwner ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                            Before(il.Create(OpCodes.Call, observersGate));
                            break;
                        case "TargetRpcAttribute":
                            var target = method.Parameters.FirstOrDefault();
                            Before(il.Create(OpCodes.Ldarg_0));
                            Before(target != null && target.ParameterType.FullName == Connection ? il.Create(OpCodes.Ldarg, target) : il.Create(OpCodes.Ldnull));
                            Before(il.Create(OpCodes.Call, targetGate));
                            break;
                    }
                    if (gated)
                    {
                        Before(il.Create(OpCodes.Brtrue, afterGate));
                        Before(il.Create(OpCodes.Ret));
                    }
                    if (fillsCaller)
                    {
                        Before(afterGate);
                        Before(il.Create(OpCodes.Brtrue, first));
                        Before(il.Create(OpCodes.Call, caller));
                        Before(il.Create(OpCodes.Starg, last));
                        callers++;
                    }
                    // Each first offers itself to be sent on, with its arguments.
                    if (!type.HasGenericParameters && !method.HasGenericParameters)
                    {
                        var top = body.Instructions[0];
                        void Preamble(Instruction i) => il.InsertBefore(top, i);
                        Preamble(il.Create(OpCodes.Ldarg_0));
                        Preamble(il.Create(OpCodes.Ldtoken, method));
                        Preamble(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
                        Preamble(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                        foreach (var p in method.Parameters)
                        {
                            Preamble(il.Create(OpCodes.Dup));
                            Preamble(il.Create(OpCodes.Ldc_I4, p.Index));
                            Preamble(il.Create(OpCodes.Ldarg, p));
                            if (p.ParameterType.IsValueType || p.ParameterType.Resolve()?.IsValueType == true) Preamble(il.Create(OpCodes.Box, p.ParameterType));
                            Preamble(il.Create(OpCodes.Stelem_Ref));
                        }
                        Preamble(il.Create(OpCodes.Call, route));
                        Preamble(il.Create(OpCodes.Brfalse, top));
                        Preamble(il.Create(OpCodes.Ret));
                    }
                    body.OptimizeMacros();
                    rpcs++;
                }

            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            var write = new WriterParameters { WriteSymbols = symbols };
            if (symbols) write.SymbolWriterProvider = new PortablePdbWriterProvider();
            assembly.Write(path, write);
            return $"{rpcs} RPCs routed, {callers} ServerRpc callers filled";
        }
    }
}

/*
 * Rewrites the RewriteMe.exe assembly with Mono.Cecil so that the class
 * RewriteMe.ReplaceMyBaseClass derives from InjectMe.BaseClassReplaced instead of its current
 * base. Main first copies InjectMe.dll beside the executable and reads it from there. For each
 * module it swaps the base type and redirects call instructions that name the old base to the
 * matching methods of the new base, found by full name. It also adds a public Int32 field, then
 * saves the result as Rewritten.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoCecilExperiments
{
    class Program
    {
        /// <summary>
        /// Every entry that Equals oldReference is overwritten at its own index, so the count and
        /// order of the references stay the same.
        /// </summary>
        private static void ReplaceAssemblyReference(ModuleDefinition module,
            AssemblyNameReference oldReference, AssemblyNameReference newReference)
        {
            for (var i = 0; i < module.AssemblyReferences.Count; i++)
            {
                if (module.AssemblyReferences[i].Equals(oldReference))
                {
                    module.AssemblyReferences[i] = newReference;
                }
            }
        }

        /// <summary>
        /// Matches FullName exactly across all modules, nested types included, and returns the
        /// first hit or throws KeyNotFoundException.
        /// </summary>
        private static TypeDefinition FindTypeInAssembly(AssemblyDefinition assembly, string typeName)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var typeDefinition in module.GetTypes())
                {
                    if (typeDefinition.FullName == typeName)
                    {
                        return typeDefinition;
                    }
                }
            }

            throw new KeyNotFoundException(string.Format("Type '{0}' not found.", typeName));
        }

        private static MethodDefinition FindMethodInAssembly(AssemblyDefinition assembly, string methodName)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var typeDefinition in module.GetTypes())
                {
                    foreach (var methodDefinition in typeDefinition.Methods)
                    {
                        // Prints each method it checks, so the console shows every name tried
                        // before the match.
                        Console.WriteLine(methodDefinition.FullName);
                        if (methodDefinition.FullName == methodName)
                        {
                            return methodDefinition;
                        }
                    }
                }
            }

            throw new KeyNotFoundException(string.Format("Method '{0}' not found.", methodName));
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Loading RewriteMe.exe");
            // The paths are relative to the working directory.
            var assembly = AssemblyDefinition.ReadAssembly(@"..\..\..\RewriteMe\bin\Debug\RewriteMe.exe");
            Console.WriteLine("Copying over InjectMe assembly");
            // Overwrites any earlier copy, so the rewritten program finds InjectMe.dll in its own
            // folder.
            File.Copy(@"..\..\..\InjectMe\bin\Debug\InjectMe.dll",
                @"..\..\..\RewriteMe\bin\Debug\InjectMe.dll",
                true);
            var newAssembly = AssemblyDefinition.ReadAssembly(@"..\..\..\RewriteMe\bin\Debug\InjectMe.dll");

            Console.WriteLine("Assembly Name: {0}", assembly.FullName);
            Console.WriteLine("Injecting Assembly Name: {0}", newAssembly.FullName);

            Console.WriteLine("Adding InjectMe into RewriteMe");

            foreach (var module in assembly.Modules)
            {
                Console.WriteLine("Module: {0}", module.FullyQualifiedName);

                // Both lookups search the whole assembly, not just the current module.
                var replaceMyBaseClass = FindTypeInAssembly(assembly, "RewriteMe.ReplaceMyBaseClass");
                var injectMeBase = FindTypeInAssembly(newAssembly, "InjectMe.BaseClassReplaced");

                Console.WriteLine("Changing base class for {0} from {1} to {2}", replaceMyBaseClass.FullName, replaceMyBaseClass.BaseType.FullName, injectMeBase.FullName);

                // Kept before BaseType changes, because afterwards the old name can no longer be
                // read from it.
                var oldBaseName = replaceMyBaseClass.BaseType.FullName;
                // The new base must be imported as a reference that belongs to this module.
                replaceMyBaseClass.BaseType = module.Import(injectMeBase.GetElementType());

                foreach (var method in replaceMyBaseClass.Methods)
                {
                    var il = method.Body.GetILProcessor();
                    foreach (var instruction in il.Body.Instructions)
                    {
                        if (instruction.OpCode == OpCodes.Call)
                        {
                            var methodRef = (MethodReference)instruction.Operand;
                            Console.WriteLine("Call: {0}", methodRef.FullName);
                            // This is a substring test on the whole signature, so the old name
                            // also matches in return or parameter types. For a call X::.ctor() on
                            // the old base X, the lookup searches for
                            // InjectMe.BaseClassReplaced::.ctor() with the same return type.
                            if (methodRef.FullName.Contains(oldBaseName))
                            {
                                Console.WriteLine("Replacing this call.");
                                var methodDef = FindMethodInAssembly(newAssembly, methodRef.FullName.Replace(oldBaseName, injectMeBase.FullName));
                                // Importing into this method's module turns the InjectMe method
                                // into a reference that RewriteMe can call.
                                instruction.Operand = method.Module.Import(methodDef.Resolve());
                            }
                        }
                    }
                }

                // A second field of the same name and signature would be invalid metadata, so a
                // class that already declares it keeps its own.
                if (!replaceMyBaseClass.Fields.Any(field => field.Name == "InjectedInt32"))
                {
                    Console.WriteLine("Adding a new System.Int32 field");
                    var int32 = module.Import(typeof(int));
                    var resolved = replaceMyBaseClass.Resolve();
                    // No Static attribute is given, so each instance gets its own field.
                    resolved.Fields.Add(new FieldDefinition("InjectedInt32", FieldAttributes.Public, int32));
                }
            }

            // Written to a new file, so RewriteMe.exe itself stays unchanged.
            assembly.Write(@"..\..\..\RewriteMe\bin\Debug\Rewritten.exe");
            Console.WriteLine("Rewritten.exe created.");
            Console.ReadLine();
        }
    }
}

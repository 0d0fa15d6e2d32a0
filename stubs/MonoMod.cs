// Stand-in for MonoMod: src/ imports these namespaces but uses nothing from them. This file is
// compiled into the mod itself (see src/Zallerix.csproj), since a namespace with no types only
// resolves within the compilation that declares it.
namespace MonoMod { }
namespace MonoMod.Cil { }
namespace MonoMod.ModInterop { }

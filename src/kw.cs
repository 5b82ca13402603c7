using System;
using System.IO;
using System.Reflection;

internal sealed class kw {
    internal static Stream dnd(Stream stream) {
        if (stream == null)
            throw new InvalidOperationException("babel e2");
        return mb.dth(stream);
    }
}

internal sealed class ky {
    internal static kx dne(ks context, jq entry, MethodBase method) {
        var builder = new lo(context.dms, method);
        var dynamicMethod = builder.dpx(entry);
        var delegateType = context.dmt(entry, builder);
        if (entry.due)
            return new kz(dynamicMethod.CreateDelegate(delegateType), entry.duf);
        object state = context.dmu(dynamicMethod, delegateType);
        return new lk(dynamicMethod.Name, state, entry.duf);
    }
}

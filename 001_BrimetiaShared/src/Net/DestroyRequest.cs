using System;
using System.Linq;

namespace Brimetia.Shared.Net;

/// <summary>Destroys <c>Quantity</c> of an item in <c>Container</c>: <c>DefId</c> names a stackable,
/// <c>ArtifactId</c> one artifact.</summary>
public sealed record DestroyRequest(Guid RequestId, Guid Container,
    string DefId, Guid? ArtifactId, int Quantity);

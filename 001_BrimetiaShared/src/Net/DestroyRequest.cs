using System;
using System.Linq;

namespace Brimetia.Shared.Net;

/// <summary>Destroy is a <em>stateless</em> omni-sink (<c>Design.md §Items §17</c>).
/// <c>Container</c> names the journal the destroy deed draws from. Only the stuff is named —
/// <c>ArtifactId</c> pins a specific artifact, <c>DefId</c> (null ⇒ any def; non-null ⇒ the
/// included set, mirroring the journal's mode) selects which artifacts on that journal this
/// draws from, and <c>Quantity</c> limits how many are destroyed.</summary>
public sealed record DestroyRequest(Guid RequestId, Guid Container,
    string DefId, Guid? ArtifactId, int Quantity);

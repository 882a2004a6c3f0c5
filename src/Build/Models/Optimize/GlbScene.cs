using System.Collections.Generic;

namespace LorviNex.Build.Models.Optimize;

/// <summary>A model as <see cref="ModelOptimizer"/> collects it and <see cref="GlbWriter"/> writes it:
/// glTF tables held as lists, cross-references as indices into them.</summary>
internal sealed class GlbScene
{
    internal readonly List<GlbNode> Nodes = new List<GlbNode>();
    /// <summary>Indices of the nodes the scene starts from.</summary>
    internal readonly List<int> Roots = new List<int>();
    internal readonly List<GlbMesh> Meshes = new List<GlbMesh>();
    internal readonly List<GlbMaterial> Materials = new List<GlbMaterial>();
    /// <summary>Image i is drawn by texture i, so material texture indices are image indices.</summary>
    internal readonly List<GlbImage> Images = new List<GlbImage>();
    internal readonly List<GlbSkin> Skins = new List<GlbSkin>();
    internal readonly List<GlbAnimation> Animations = new List<GlbAnimation>();
    /// <summary>Written under asset.extras.forge, in this order.</summary>
    internal readonly List<KeyValuePair<string, object>> Extras = new List<KeyValuePair<string, object>>();
}

internal sealed class GlbNode
{
    internal string Name;
    /// <summary>Null when the node keeps the default (no move, no turn, unit scale).</summary>
    internal float[] Translation, Rotation, Scale;
    /// <summary>-1 for none.</summary>
    internal int Mesh = -1, Skin = -1;
    internal readonly List<int> Children = new List<int>();
}

internal sealed class GlbMesh
{
    internal string Name;
    internal readonly List<GlbPrimitive> Primitives = new List<GlbPrimitive>();
}

/// <summary>One triangle list: attributes per vertex (3 floats a position or normal, 2 a uv,
/// 4 joints and 4 weights when skinned), absent attributes null.</summary>
internal sealed class GlbPrimitive
{
    internal float[] Positions, Normals, Uvs, Weights;
    internal int[] Joints;
    internal int[] Indices;
    /// <summary>-1 for none.</summary>
    internal int Material = -1;
    internal int VertexCount => Positions != null ? Positions.Length / 3 : 0;
}

/// <summary>glTF metal-rough material; texture fields are image indices, -1 for none.</summary>
internal sealed class GlbMaterial
{
    internal string Name;
    internal float[] BaseColor = { 1f, 1f, 1f, 1f };
    internal int BaseTexture = -1, NormalTexture = -1, EmissiveTexture = -1;
    internal float Metallic, Roughness = 1f;
    /// <summary>Null for no emission.</summary>
    internal float[] Emissive;
    /// <summary>"BLEND" or "MASK"; anything else is written as opaque.</summary>
    internal string AlphaMode;
    internal float AlphaCutoff = 0.5f;
    internal bool DoubleSided;
}

/// <summary>An image file beside the model, named by <see cref="Uri"/> relative to it.</summary>
internal sealed class GlbImage
{
    internal string Name, Uri, MimeType;
}

internal sealed class GlbSkin
{
    /// <summary>Node index per joint.</summary>
    internal int[] Joints;
    /// <summary>16 floats a joint, column-major.</summary>
    internal float[] InverseBind;
    /// <summary>-1 for none.</summary>
    internal int Skeleton = -1;
}

internal sealed class GlbAnimation
{
    internal string Name;
    internal readonly List<GlbChannel> Channels = new List<GlbChannel>();
}

/// <summary>One animated property of one node: "translation", "rotation" or "scale", keyed at
/// <see cref="Times"/> with "LINEAR", "STEP" or "CUBICSPLINE" interpolation.</summary>
internal sealed class GlbChannel
{
    internal int Node;
    internal string Path, Interpolation;
    internal float[] Times, Values;
}

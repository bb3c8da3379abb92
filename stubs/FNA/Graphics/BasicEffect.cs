// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// XNA's built-in effect for simple lit, textured drawing. It has no bytecode here; it declares the
/// parameters XNA's BasicEffect shader has, its properties write them, and applying a pass works out the
/// derived ones (WorldViewProj, WorldInverseTranspose, EyePosition, EmissiveColor, ShaderIndex) as XNA does.
/// </summary>
public class BasicEffect : Effect
{
    // XNA's default three-light rig: a warm key light, a fill light and a back light, with a dim blue ambient.
    private static readonly (Vector3 Direction, Vector3 Diffuse, Vector3 Specular)[] DefaultRig =
    [
        (new Vector3(-0.5265408f, -0.5735765f, -0.6275069f), new Vector3(1f, 0.9607844f, 0.8078432f), new Vector3(1f, 0.9607844f, 0.8078432f)),
        (new Vector3(0.7198464f, 0.3420201f, 0.6040227f), new Vector3(0.9647059f, 0.7607844f, 0.4078432f), Vector3.Zero),
        (new Vector3(0.4545195f, -0.7660444f, 0.4545195f), new Vector3(0.3231373f, 0.3607844f, 0.3937255f), new Vector3(0.3231373f, 0.3607844f, 0.3937255f)),
    ];
    private static readonly Vector3 DefaultAmbient = new(0.05333332f, 0.09882354f, 0.1819608f);

    private Vector3 ambientLightColor;
    private int lightsEnabled;

    /// <summary>A BasicEffect with identity matrices, white diffuse colour, no texture and no lighting.</summary>
    public BasicEffect(GraphicsDevice device)
        : base(device, DeclaredParameters(), [("BasicEffect", [""])])
    {
        Parameters["SpecularColor"]!.SetValue(Vector3.One);
        Parameters["SpecularPower"]!.SetValue(16f);
    }

    /// <summary>The object's placement in the world.</summary>
    public Matrix World { get; set; } = Matrix.Identity;

    /// <summary>The camera's view matrix.</summary>
    public Matrix View { get; set; } = Matrix.Identity;

    /// <summary>The camera's projection matrix.</summary>
    public Matrix Projection { get; set; } = Matrix.Identity;

    /// <summary>The material's diffuse colour (opaque: this stand-in does not offer Alpha).</summary>
    public Vector3 DiffuseColor { get; set; } = Vector3.One;

    /// <summary>The texture drawn when <see cref="TextureEnabled"/> is set.</summary>
    public Texture2D? Texture
    {
        get => Parameters["Texture"]!.GetValueTexture2D();
        set => Parameters["Texture"]!.SetValue(value);
    }

    /// <summary>Whether the texture is drawn.</summary>
    public bool TextureEnabled { get; set; }

    /// <summary>Whether the lights shade the surface.</summary>
    public bool LightingEnabled { get; set; }

    /// <summary>Turns lighting on with XNA's standard key, fill and back lights and its ambient colour.</summary>
    public void EnableDefaultLighting()
    {
        LightingEnabled = true;
        ambientLightColor = DefaultAmbient;
        for (int i = 0; i < DefaultRig.Length; i++)
        {
            Parameters[$"DirLight{i}Direction"]!.SetValue(DefaultRig[i].Direction);
            Parameters[$"DirLight{i}DiffuseColor"]!.SetValue(DefaultRig[i].Diffuse);
            Parameters[$"DirLight{i}SpecularColor"]!.SetValue(DefaultRig[i].Specular);
        }
        lightsEnabled = DefaultRig.Length;
    }

    /// <summary>Writes the derived parameters from the properties, as XNA's BasicEffect does before each pass.</summary>
    protected internal override void OnApply()
    {
        base.OnApply();
        Matrix worldView = World * View;
        Parameters["World"]!.SetValue(World);
        Parameters["WorldViewProj"]!.SetValue(worldView * Projection);
        Parameters["WorldInverseTranspose"]!.SetValue(Transpose(Matrix.Invert(World)));
        Parameters["EyePosition"]!.SetValue(Matrix.Invert(View).Translation);
        Parameters["DiffuseColor"]!.SetValue(new Vector4(DiffuseColor, 1f));
        // Lit, the ambient light reaches the surface through its diffuse colour.
        Parameters["EmissiveColor"]!.SetValue(LightingEnabled ? ambientLightColor * DiffuseColor : Vector3.Zero);
        // XNA picks one of its 32 shader variants: no fog (+1), texture (+4), lighting with three lights (+8)
        // or with one (+16).
        int shaderIndex = 1 + (TextureEnabled ? 4 : 0);
        if (LightingEnabled)
            shaderIndex += lightsEnabled == 1 ? 16 : 8;
        Parameters["ShaderIndex"]!.SetValue(shaderIndex);
    }

    private static Matrix Transpose(Matrix m) => Matrix.From(System.Numerics.Matrix4x4.Transpose(m.ToNumerics()));

    private static List<EffectParameter> DeclaredParameters()
    {
        var parameters = new List<EffectParameter>
        {
            Declare("Texture", EffectParameterClass.Object, EffectParameterType.Texture2D, 0, 0),
            Declare("DiffuseColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 4),
            Declare("EmissiveColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3),
            Declare("SpecularColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3),
            Declare("SpecularPower", EffectParameterClass.Scalar, EffectParameterType.Single, 1, 1),
        };
        for (int i = 0; i < 3; i++)
        {
            parameters.Add(Declare($"DirLight{i}Direction", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3));
            parameters.Add(Declare($"DirLight{i}DiffuseColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3));
            parameters.Add(Declare($"DirLight{i}SpecularColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3));
        }
        parameters.Add(Declare("EyePosition", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3));
        parameters.Add(Declare("FogColor", EffectParameterClass.Vector, EffectParameterType.Single, 1, 3));
        parameters.Add(Declare("FogVector", EffectParameterClass.Vector, EffectParameterType.Single, 1, 4));
        parameters.Add(Declare("World", EffectParameterClass.Matrix, EffectParameterType.Single, 4, 4));
        parameters.Add(Declare("WorldInverseTranspose", EffectParameterClass.Matrix, EffectParameterType.Single, 3, 3));
        parameters.Add(Declare("WorldViewProj", EffectParameterClass.Matrix, EffectParameterType.Single, 4, 4));
        parameters.Add(Declare("ShaderIndex", EffectParameterClass.Scalar, EffectParameterType.Int32, 1, 1));
        return parameters;
    }

    private static EffectParameter Declare(string name, EffectParameterClass parameterClass, EffectParameterType type,
        int rows, int columns) =>
        new(name, parameterClass, type, rows, columns, new float[rows * columns], 0, []);
}

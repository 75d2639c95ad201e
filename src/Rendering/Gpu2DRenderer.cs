/*
 * Every shape, background effect and spectrum bar is broken into triangles whose vertices collect
 * in one shared float list. FlushSolid uploads that list into the single dynamic vertex buffer and
 * draws it with one call. Text goes a different way: GDI+ draws each string once into a bitmap,
 * which becomes a cached OpenGL texture. DrawText first flushes the pending triangles, so the text
 * lands on top of them. BeginFrame must open each frame, because it clears the screen and drops
 * any leftover vertices. All GL calls need the context that was current when the constructor ran.
 */
using System.Drawing;
using OpenTK.Graphics.OpenGL4;
using Color = System.Drawing.Color;
using FontFamily = System.Drawing.FontFamily;
using FontStyle = System.Drawing.FontStyle;
using Size = System.Drawing.Size;

namespace MiKara.Rendering;

/// <summary>
/// Kleiner, typisierter OpenGL-Renderer für die Konsole.
///
/// Texte werden per GDI+ vorgerastert und danach über OpenGL-Texturen gezeichnet;
/// die farbigen Hintergründe sind reine GL-Dreiecke, die gesammelt per VBO gezeichnet werden.
/// </summary>
internal sealed class Gpu2DRenderer : IDisposable
{
    /// <summary>
    /// Turns pixel coordinates (origin at top left, y pointing down) into clip space. With
    /// uViewport 800x600, a vertex at (200,150) becomes x = 0.25*2-1 = -0.5 and y = 1-0.25*2 = 0.5.
    /// The attribute locations 0, 1 and 2 must match the VertexAttribPointer setup in the
    /// constructor.
    /// </summary>
    private const string VertexShaderSource = """
    #version 330 core
    layout(location = 0) in vec2 aPos;
    layout(location = 1) in vec2 aUv;
    layout(location = 2) in vec4 aColor;
    uniform vec2 uViewport;
    out vec2 vUv;
    out vec4 vColor;
    void main()
    {
        vec2 p = vec2((aPos.x / uViewport.x) * 2.0 - 1.0,
                      1.0 - (aPos.y / uViewport.y) * 2.0);
        gl_Position = vec4(p, 0.0, 1.0);
        vUv = aUv;
        vColor = aColor;
    }
    """;

    /// <summary>
    /// With uUseTexture 0 the vertex color is used as it is. With 1, only the texture's alpha is
    /// sampled and multiplied into the vertex alpha, while RGB always comes from the vertex color.
    /// So the text bitmap only supplies coverage, and the color passed to DrawText decides the hue.
    /// </summary>
    private const string FragmentShaderSource = """
    #version 330 core
    in vec2 vUv;
    in vec4 vColor;
    uniform sampler2D uTexture;
    uniform int uUseTexture;
    out vec4 FragColor;
    void main()
    {
        if (uUseTexture == 0)
        {
            FragColor = vColor;
        }
        else
        {
            vec4 tex = texture(uTexture, vUv);
            FragColor = vec4(vColor.rgb, vColor.a * tex.a);
        }
    }
    """;

    /// <summary>
    /// Holds the attribute layout set up in the constructor. Every draw rebinds it together with
    /// _vbo.
    /// </summary>
    private int _vao;
    /// <summary>
    /// The one vertex buffer that both solid and text draws use. Each BufferData call replaces its
    /// whole content and size.
    /// </summary>
    private int _vbo;
    private int _program;
    /// <summary>
    /// Uniform locations are looked up once after linking. They stay valid for the program's
    /// lifetime.
    /// </summary>
    private int _uViewport;
    private int _uUseTexture;
    private int _uTexture;
    /// <summary>
    /// Makes Dispose run its GL deletes only once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Maps a composite key of font, size, style and text to an uploaded texture. Each new
    /// combination adds one GL texture, which stays until ClearTextCache or Dispose runs.
    /// </summary>
    private readonly Dictionary<string, TextTexture> _textCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending solid geometry, 8 floats per vertex (x, y, u, v, r, g, b, a). The starting capacity
    /// of 4096 floats holds 512 vertices, and the list grows as needed.
    /// </summary>
    private readonly List<float> _solidVertices = new(4096);

    /// <summary>
    /// Must run on the thread whose GL context is current. Every handle created here belongs to
    /// that context.
    /// </summary>
    public Gpu2DRenderer()
    {
        _vao = GL.GenVertexArray();
        _vbo = GL.GenBuffer();
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // Allocates room for 48 floats, which is 6 vertices or one quad. Later flushes reallocate
        // the storage to whatever size they upload.
        GL.BufferData(BufferTarget.ArrayBuffer, sizeof(float) * 48, IntPtr.Zero, BufferUsageHint.DynamicDraw);

        // 8 floats make 32 bytes per vertex. Position sits at byte offset 0, UV at offset 8 and
        // color at offset 16. These must agree with AddVertex and the quad arrays.
        int stride = sizeof(float) * 8;
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, sizeof(float) * 2);
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, stride, sizeof(float) * 4);

        _program = CreateProgram(VertexShaderSource, FragmentShaderSource);
        _uViewport = GL.GetUniformLocation(_program, "uViewport");
        _uUseTexture = GL.GetUniformLocation(_program, "uUseTexture");
        _uTexture = GL.GetUniformLocation(_program, "uTexture");
        // Standard non-premultiplied alpha blending, so each vertex's alpha mixes it over what is
        // already drawn. This is set once here and not again per draw. Depth testing is off, so
        // submission order alone decides what ends up on top.
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        GL.Disable(EnableCap.DepthTest);
    }

    /// <summary>
    /// Starts a frame by setting the viewport, clearing the color buffer and dropping vertices left
    /// from an earlier frame, so they never draw twice.
    /// </summary>
    public void BeginFrame(int width, int height, Color clearColor)
    {
        // A zero size from a collapsed control becomes 1. This keeps the viewport valid.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        GL.Viewport(0, 0, width, height);
        // Color channels arrive as bytes from 0 to 255, and GL wants them from 0 to 1.
        GL.ClearColor(clearColor.R / 255f, clearColor.G / 255f, clearColor.B / 255f, clearColor.A / 255f);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        _solidVertices.Clear();
    }

    /// <summary>
    /// Queues one of 25 background effects and flushes it in a single draw call. Mode 0 or below
    /// draws nothing. Modes above 25 match no case but still reach FlushSolid, which then draws
    /// only what was already pending.
    /// </summary>
    public void DrawAnimatedBackground(
        int mode,
        int width,
        int height,
        float timeSeconds,
        float energy,
        float bass,
        float mid,
        float high,
        float sensitivity,
        float brightness,
        float speed = 1f,
        float intensity = 1f)
    {
        if (mode <= 0)
        {
            return;
        }

        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // These clamps hold every effect's inputs in fixed ranges, whatever the settings deliver.
        sensitivity = Math.Clamp(sensitivity, 0f, 2f);
        brightness = Math.Clamp(brightness, 0.35f, 1.6f);
        speed = Math.Clamp(speed, 0.25f, 2f);
        intensity = Math.Clamp(intensity, 0.4f, 1.8f);

        // The factor 0.75 + intensity*0.25 runs from 0.85 to 1.2. With energy 0.6, sensitivity 1.2
        // and intensity 1, pulse = 0.6*1.2*1.0 = 0.72. Results are capped at 1.5, and the three
        // band pulses below use the same formula.
        float pulse = Math.Clamp(energy * sensitivity * (0.75f + intensity * 0.25f), 0f, 1.5f);
        float pulseBass = Math.Clamp(bass * sensitivity * (0.75f + intensity * 0.25f), 0f, 1.5f);
        float pulseMid = Math.Clamp(mid * sensitivity * (0.75f + intensity * 0.25f), 0f, 1.5f);
        float pulseHigh = Math.Clamp(high * sensitivity * (0.75f + intensity * 0.25f), 0f, 1.5f);
        // With brightness 1 and intensity 1, light = 1*(0.68+0.32) = 1.0. With brightness 1.6 and
        // intensity 1.8, light = 1.6*1.256 ≈ 2.01. The clamp keeps it between 0.25 and 2.2.
        float light = Math.Clamp(brightness * (0.68f + intensity * 0.32f), 0.25f, 2.2f);
        // Louder music speeds up the animation clock. At 10 s, speed 1, pulse 0.5 and bass 0.2, t
        // = 10*(1+0.35+0.06) = 14.1.
        float t = timeSeconds * speed * (1f + pulse * 0.7f + pulseBass * 0.3f);

        // Modes 1 to 5 get intensity only through pulse and light, while modes 6 to 25 also take
        // it directly. Inside each effect, the parameter named brightness receives light.
        switch (mode)
        {
            case 1:
                DrawColorFlowVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light);
                break;
            case 2:
                DrawPlasmaVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light);
                break;
            case 3:
                DrawAuroraVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light);
                break;
            case 4:
                DrawStarfieldVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light);
                break;
            case 5:
                DrawNeonTunnelVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light);
                break;
            case 6:
                DrawSoftWavesVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 7:
                DrawNebulaVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 8:
                DrawBokehVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 9:
                DrawEqualizerBarsVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 10:
                DrawBeatGridVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 11:
                DrawPulseRingsVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 12:
                DrawWaveTunnelVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 13:
                DrawDiscoDotsVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 14:
                DrawSparkShowerVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 15:
                DrawPolygonMeshVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 16:
                DrawMoonlightMistVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 17:
                DrawVerticalLightBeamsVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 18:
                DrawColorPulseVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 19:
                DrawLaserSweepVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 20:
                DrawSpectrumRibbonVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 21:
                DrawFireGlowVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 22:
                DrawIceCrystalVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 23:
                DrawElectricStormVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 24:
                DrawAuroraFlow2Vbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
            case 25:
                DrawGalaxyDriftVbo(width, height, t, pulse, pulseBass, pulseMid, pulseHigh, light, intensity);
                break;
        }

        // Sends every triangle the chosen effect queued to the GPU at once. Any vertices already
        // pending before this call are drawn in the same batch.
        FlushSolid(width, height);
    }

    /// <summary>
    /// Covers the screen with a 22x12 grid of gradient cells. Each corner color is computed at its
    /// normalized position, and neighboring cells compute the same values for shared corners, so
    /// color flows across cell borders without steps.
    /// </summary>
    private void DrawColorFlowVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        const int cols = 22;
        const int rows = 12;
        float cw = width / (float)cols;
        float ch = height / (float)rows;

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                float x1 = col / (float)cols;
                float x2 = (col + 1) / (float)cols;
                float y1 = row / (float)rows;
                float y2 = (row + 1) / (float)rows;

                Color c1 = FlowColor(x1, y1, time, pulse, bass, mid, high, brightness);
                Color c2 = FlowColor(x2, y1, time, pulse, bass, mid, high, brightness);
                Color c3 = FlowColor(x2, y2, time, pulse, bass, mid, high, brightness);
                Color c4 = FlowColor(x1, y2, time, pulse, bass, mid, high, brightness);
                // Each cell is one pixel wider and taller than its slot. The overlap hides
                // hairline gaps from fractional cell sizes, for example 1080/22 ≈ 49.09 px.
                AddGradientRect(col * cw, row * ch, cw + 1f, ch + 1f, c1, c2, c3, c4);
            }
        }
    }

    /// <summary>
    /// Mixes three slow sine fields, each between 0 and 1, into RGB, and the band levels add to
    /// single channels. With a = b = c = 0.5, pulse 0, bands 0 and brightness 1: amp = 0.82, r =
    /// 102*0.82 → 83, g = 56.5*0.82 → 46 and blue = 146.5*0.82 → 120.
    /// </summary>
    private static Color FlowColor(float x, float y, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        float a = 0.5f + 0.5f * MathF.Sin(time * 0.34f + x * 4.1f + y * 1.7f);
        float b = 0.5f + 0.5f * MathF.Cos(time * 0.27f - x * 2.3f + y * 5.0f);
        float c = 0.5f + 0.5f * MathF.Sin(time * 0.19f + x * 2.0f - y * 3.4f);
        float amp = brightness * (0.82f + pulse * 0.28f);
        int r = (int)((22f + 115f * a + 45f * c + 42f * high) * amp);
        int g = (int)((18f + 52f * b + 25f * a + 38f * mid) * amp);
        int bb = (int)((55f + 125f * b + 58f * c + 46f * bass) * amp);
        return Color.FromArgb(255, ClampByte(r), ClampByte(g), ClampByte(bb));
    }

    private void DrawPlasmaVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        // A finer 30x17 grid than ColorFlow, because the plasma pattern changes faster across the
        // screen.
        const int cols = 30;
        const int rows = 17;
        float cw = width / (float)cols;
        float ch = height / (float)rows;
        // Passing the aspect ratio lets PlasmaColor stretch x, so its radial ring term stays round
        // on wide screens.
        float aspect = width / (float)Math.Max(1, height);

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                Color c1 = PlasmaColor(col / (float)cols, row / (float)rows, aspect, time, pulse, bass, mid, high, brightness);
                Color c2 = PlasmaColor((col + 1) / (float)cols, row / (float)rows, aspect, time, pulse, bass, mid, high, brightness);
                Color c3 = PlasmaColor((col + 1) / (float)cols, (row + 1) / (float)rows, aspect, time, pulse, bass, mid, high, brightness);
                Color c4 = PlasmaColor(col / (float)cols, (row + 1) / (float)rows, aspect, time, pulse, bass, mid, high, brightness);
                AddGradientRect(col * cw, row * ch, cw + 1f, ch + 1f, c1, c2, c3, c4);
            }
        }
    }

    private static Color PlasmaColor(float u, float v, float aspect, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        // Centers the coordinates at the middle of the screen, with x scaled by aspect. The
        // distance term below therefore measures from the screen center.
        float x = (u - 0.5f) * aspect;
        float y = v - 0.5f;
        float value =
            MathF.Sin(x * 7f + time * 0.9f) +
            MathF.Sin(y * 9f - time * 0.7f) +
            MathF.Sin((x + y) * 6f + time * 0.55f) +
            MathF.Cos(MathF.Sqrt(x * x + y * y) * 13f - time * 1.1f);
        // Four sine terms give a value between -4 and 4, which maps to t in 0.5 ± 0.5. The slow
        // time drift keeps moving the hue, and since PaletteColor repeats every 1 unit of t, no
        // range check is needed. With every input at 0, t = 0.5.
        float t = 0.5f + 0.125f * value + time * 0.035f + high * 0.035f - bass * 0.02f;
        // i is the palette brightness scale, kept between 0.25 and 1.6.
        float i = Math.Clamp(0.68f * brightness * (1f + pulse * 0.38f + mid * 0.12f), 0.25f, 1.6f);
        return PaletteColor(t, i);
    }

    /// <summary>
    /// Draws a dark gradient, then three wavy aurora curtains across the middle, each made of six
    /// stacked translucent lines.
    /// </summary>
    private void DrawAuroraVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 7, 9, 30), brightness),
            ScaleColor(Color.FromArgb(255, 12, 10, 42), brightness),
            ScaleColor(Color.FromArgb(255, 20, 12, 48), brightness),
            ScaleColor(Color.FromArgb(255, 7, 17, 42), brightness));

        for (int i = 0; i < 3; i++)
        {
            // Fixed base colors. Their alpha values (52, 44, 36) are only starting points that get
            // divided per layer below.
            Color color = i switch
            {
                0 => Color.FromArgb(52, 50, 255, 170),
                1 => Color.FromArgb(44, 130, 70, 255),
                _ => Color.FromArgb(36, 255, 70, 210),
            };
            // The curtains sit at 38%, 49.5% and 61% of the height. Bass and pulse widen their
            // swing.
            float yBase = height * (0.38f + i * 0.115f);
            float amplitude = height * (0.055f + i * 0.012f) * (1.0f + bass * 0.58f + pulse * 0.18f);
            float phase = i * 1.65f;
            // Layers run from thick and faint (layer 5: 22.7 px, alpha/7) to thin and stronger
            // (layer 0: 2.2 px, alpha/2). The thin core is drawn last, so it lies on top of its
            // glow.
            for (int layer = 5; layer >= 0; layer--)
            {
                float thickness = 2.2f + layer * 4.1f;
                // For curtain 0 at layer 0, with brightness 1 and mid 0: 52/2*0.9 = 23.4, giving
                // alpha 23. The clamp keeps alpha between 5 and 220.
                Color c = Color.FromArgb(
                    Math.Clamp((int)(color.A / (float)(layer + 2) * brightness * (0.9f + mid * 0.75f)), 5, 220),
                    color.R,
                    color.G,
                    color.B);

                // Each curtain is a polyline of 110 segments. y1 and y2 use the same formula at
                // segment and segment+1, so one segment's end is exactly where the next one
                // starts.
                for (int segment = 0; segment < 110; segment++)
                {
                    float x1 = width * segment / 110f;
                    float x2 = width * (segment + 1) / 110f;
                    float y1 = yBase + amplitude * MathF.Sin(segment * 0.105f + time * (0.44f - i * 0.06f) + phase) + amplitude * 0.35f * MathF.Sin(segment * 0.235f - time * 0.29f + phase);
                    float y2 = yBase + amplitude * MathF.Sin((segment + 1) * 0.105f + time * (0.44f - i * 0.06f) + phase) + amplitude * 0.35f * MathF.Sin((segment + 1) * 0.235f - time * 0.29f + phase);
                    AddLine(x1, y1, x2, y2, thickness, c);
                }
            }
        }
    }

    /// <summary>
    /// Places 260 stars from Hash01 of their index. Each star keeps the same position, size and
    /// phase in every frame without stored state, and only time and the music change how it looks.
    /// </summary>
    private void DrawStarfieldVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 3, 4, 18), brightness),
            ScaleColor(Color.FromArgb(255, 6, 5, 24), brightness),
            ScaleColor(Color.FromArgb(255, 9, 8, 34), brightness),
            ScaleColor(Color.FromArgb(255, 3, 8, 25), brightness));

        const int starCount = 260;
        for (int i = 0; i < starCount; i++)
        {
            float ax = Hash01(i * 17 + 11);
            float ay = Hash01(i * 31 + 7);
            float phase = Hash01(i * 47 + 3) * MathF.PI * 2f;
            float speed = 0.25f + Hash01(i * 71 + 5) * 1.4f;
            // The sine gives a base twinkle between 0.42 and 1.0. Pulse and treble then boost it,
            // and the clamp holds it between 0.15 and 1.55.
            float twinkle = 0.42f + 0.58f * (0.5f + 0.5f * MathF.Sin(time * speed + phase));
            twinkle = Math.Clamp(twinkle * (0.88f + pulse * 0.45f + high * 0.55f), 0.15f, 1.55f);
            // Star size is 1 to 3.4 px before treble grows it by up to 30%.
            float star = (1.0f + Hash01(i * 97 + 13) * 2.4f) * (1f + high * 0.30f);
            int alpha = Math.Clamp((int)((70f + 185f * twinkle) * brightness), 18, 255);
            // Every fifth star is pinkish and the rest are pale blue.
            Color color = i % 5 == 0
                ? Color.FromArgb(alpha, 255, 205, 235)
                : Color.FromArgb(alpha, 155, 205, 255);

            // The drift grows with time and wraps at width. It is then scaled by 0.045, so a star
            // never moves more than 4.5% of the width from its hashed place, and the outer % width
            // wraps stars past the right edge back to the left.
            float driftX = (time * (0.8f + star * 0.30f) * (1f + pulse * 0.55f)) % Math.Max(1, width);
            float x = (ax * width + driftX * 0.045f) % width;
            float y = ay * height;
            AddSolidRect(x, y, star, star, color);
            // Stars bigger than 2.4 px get a thin cross glint at a third of their alpha.
            if (star > 2.4f)
            {
                AddLine(x - star, y + star * 0.5f, x + star * 2f, y + star * 0.5f, 0.7f, Color.FromArgb(alpha / 3, color.R, color.G, color.B));
                AddLine(x + star * 0.5f, y - star, x + star * 0.5f, y + star * 2f, 0.7f, Color.FromArgb(alpha / 3, color.R, color.G, color.B));
            }
        }
    }

    /// <summary>
    /// Draws glowing elliptical rings that move out from a slowly wandering center, with
    /// alternating cyan and magenta, plus faint spokes.
    /// </summary>
    private void DrawNeonTunnelVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 3, 18), brightness),
            ScaleColor(Color.FromArgb(255, 10, 3, 24), brightness),
            ScaleColor(Color.FromArgb(255, 4, 10, 28), brightness),
            ScaleColor(Color.FromArgb(255, 3, 3, 18), brightness));

        float cx = width * (0.5f + 0.055f * MathF.Sin(time * 0.21f));
        float cy = height * (0.5f + 0.045f * MathF.Cos(time * 0.18f));
        // Based on the screen diagonal, so the outermost rings pass beyond every corner.
        float maxRadius = MathF.Sqrt(width * width + height * height) * (0.62f + bass * 0.035f);
        const int rings = 15;

        for (int ring = 0; ring < rings; ring++)
        {
            // norm cycles from 0 to 1, so each ring grows outward and starts again at the center.
            // Ring 3 at time 10: 3/15 + 0.95 = 1.15, wrapping to 0.15, which puts its radius at 24
            // + 0.15*maxRadius. fade is 1 at the center, so new rings are brightest.
            float norm = (ring / (float)rings + time * 0.095f) % 1.0f;
            float radius = 24f + norm * maxRadius;
            float fade = 1f - norm;
            int alpha = Math.Clamp((int)((35f + 160f * fade) * brightness * (0.86f + pulse * 0.55f)), 12, 255);
            Color c = (ring % 2 == 0)
                ? Color.FromArgb(alpha, 30, 205, 255)
                : Color.FromArgb(alpha, 255, 40, 170);
            const int segments = 64;
            float thickness = 1.2f + fade * 2.3f + bass * 2.2f;
            for (int seg = 0; seg < segments; seg++)
            {
                float a1 = seg / (float)segments * MathF.PI * 2f + time * 0.06f;
                float a2 = (seg + 1) / (float)segments * MathF.PI * 2f + time * 0.06f;
                // Stretching x by 1.45 makes the rings wider than tall, to suit landscape screens.
                float xA = radius * 1.45f;
                float yA = radius;
                AddLine(cx + MathF.Cos(a1) * xA, cy + MathF.Sin(a1) * yA,
                    cx + MathF.Cos(a2) * xA, cy + MathF.Sin(a2) * yA,
                    thickness, c);
            }
        }

        // The spoke ends use the same 1.45 x-stretch factor times maxRadius, so they always reach
        // past the screen edge.
        const int spokes = 16;
        for (int s = 0; s < spokes; s++)
        {
            float angle = s / (float)spokes * MathF.PI * 2f + time * 0.055f;
            float x = cx + MathF.Cos(angle) * maxRadius * 1.55f;
            float y = cy + MathF.Sin(angle) * maxRadius;
            int alpha = Math.Clamp((int)((30f + high * 45f + mid * 25f) * brightness), 12, 150);
            Color c = (s % 2 == 0) ? Color.FromArgb(alpha, 20, 190, 255) : Color.FromArgb(alpha, 255, 30, 170);
            AddLine(cx, cy, x, y, 1f, c);
        }
    }

    /// <summary>
    /// Draws five horizontal waves, each built from three layers. Thicker, fainter layers come
    /// first and the thin bright line last.
    /// </summary>
    private void DrawSoftWavesVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 5, 8, 24), brightness),
            ScaleColor(Color.FromArgb(255, 13, 8, 34), brightness),
            ScaleColor(Color.FromArgb(255, 8, 17, 40), brightness),
            ScaleColor(Color.FromArgb(255, 4, 10, 28), brightness));

        for (int wave = 0; wave < 5; wave++)
        {
            float baseY = height * (0.28f + wave * 0.115f);
            // Wave height grows with intensity and bass, starting at 2.4% to 4.4% of the screen
            // height.
            float amp = height * (0.024f + wave * 0.005f) * (0.85f + intensity * 0.22f + bass * 0.55f);
            float phase = wave * 1.17f;

            Color color = wave switch
            {
                0 => Color.FromArgb(120, 80, 220, 255),
                1 => Color.FromArgb(105, 96, 120, 255),
                2 => Color.FromArgb(100, 255, 90, 190),
                3 => Color.FromArgb(90, 80, 240, 205),
                _ => Color.FromArgb(80, 170, 90, 255),
            };

            for (int layer = 2; layer >= 0; layer--)
            {
                float thickness = 1.2f + layer * 3.0f + pulse * 1.5f;
                // Alpha is divided by layer+1, so the outer glow layer gets a third of the core's
                // alpha. The clamp keeps it between 8 and 210.
                Color c = Color.FromArgb(Math.Clamp((int)(color.A * brightness * (0.34f + intensity * 0.26f) / (layer + 1)), 8, 210), color.R, color.G, color.B);
                const int segments = 84;
                for (int seg = 0; seg < segments; seg++)
                {
                    float x1 = width * seg / (float)segments;
                    float x2 = width * (seg + 1) / (float)segments;
                    float y1 = baseY + amp * MathF.Sin(seg * 0.19f + time * (0.55f + wave * 0.05f) + phase) + amp * 0.38f * MathF.Sin(seg * 0.075f - time * 0.32f + phase);
                    float y2 = baseY + amp * MathF.Sin((seg + 1) * 0.19f + time * (0.55f + wave * 0.05f) + phase) + amp * 0.38f * MathF.Sin((seg + 1) * 0.075f - time * 0.32f + phase);
                    AddLine(x1, y1, x2, y2, thickness, c);
                }
            }
        }
    }

    /// <summary>
    /// A 26x15 gradient grid like ColorFlow, but its colors come from NebulaColor, which makes the
    /// center brighter.
    /// </summary>
    private void DrawNebulaVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        const int cols = 26;
        const int rows = 15;
        float cw = width / (float)cols;
        float ch = height / (float)rows;
        float aspect = width / (float)Math.Max(1, height);

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                float u1 = col / (float)cols;
                float u2 = (col + 1) / (float)cols;
                float v1 = row / (float)rows;
                float v2 = (row + 1) / (float)rows;
                Color c1 = NebulaColor(u1, v1, aspect, time, pulse, bass, mid, high, brightness, intensity);
                Color c2 = NebulaColor(u2, v1, aspect, time, pulse, bass, mid, high, brightness, intensity);
                Color c3 = NebulaColor(u2, v2, aspect, time, pulse, bass, mid, high, brightness, intensity);
                Color c4 = NebulaColor(u1, v2, aspect, time, pulse, bass, mid, high, brightness, intensity);
                AddGradientRect(col * cw, row * ch, cw + 1f, ch + 1f, c1, c2, c3, c4);
            }
        }
    }

    private static Color NebulaColor(float u, float v, float aspect, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        float x = (u - 0.5f) * aspect;
        float y = v - 0.5f;
        float a = 0.5f + 0.5f * MathF.Sin(x * 3.8f + y * 2.4f + time * 0.22f);
        float b = 0.5f + 0.5f * MathF.Sin(x * 2.1f - y * 4.7f - time * 0.17f + 1.7f);
        float c = 0.5f + 0.5f * MathF.Cos((x + y) * 4.2f + time * 0.14f);
        // center is 1 at the middle (1.1 clamped to 1) and drops with distance. n therefore uses a
        // factor of 1.25 near the middle and 0.55 where center reaches 0.
        float center = Math.Clamp(1.1f - MathF.Sqrt(x * x + y * y) * 0.72f, 0f, 1f);
        // A weighted mix of the three fields, which add up to 1, scaled by that center factor and
        // capped at 1.35.
        float n = Math.Clamp((a * 0.43f + b * 0.34f + c * 0.23f) * (0.55f + center * 0.7f), 0f, 1.35f);
        float amp = brightness * (0.56f + intensity * 0.28f + pulse * 0.13f);
        // Treble feeds red, mid feeds green and bass feeds blue, each only in proportion to n, so
        // dark areas stay dark when the music is loud.
        int r = (int)((7f + n * (75f + high * 65f) + b * 28f) * amp);
        int g = (int)((8f + n * (38f + mid * 52f) + c * 18f) * amp);
        int bl = (int)((24f + n * (128f + bass * 52f) + a * 44f) * amp);
        return Color.FromArgb(255, ClampByte(r), ClampByte(g), ClampByte(bl));
    }

    /// <summary>
    /// Draws soft round lights that drift sideways and rise from below the bottom edge to above the
    /// top, each made of a faint halo and a brighter core.
    /// </summary>
    private void DrawBokehVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 5, 6, 22), brightness),
            ScaleColor(Color.FromArgb(255, 18, 7, 30), brightness),
            ScaleColor(Color.FromArgb(255, 5, 18, 32), brightness),
            ScaleColor(Color.FromArgb(255, 5, 7, 22), brightness));

        // Intensity 0.4 to 1.8 gives 38 to 52 lights.
        int count = 34 + (int)(intensity * 10f);
        for (int i = 0; i < count; i++)
        {
            float ax = Hash01(i * 31 + 11);
            float ay = Hash01(i * 53 + 17);
            float phase = Hash01(i * 79 + 23) * MathF.PI * 2f;
            float drift = MathF.Sin(time * (0.12f + Hash01(i * 97 + 5) * 0.18f) + phase) * width * 0.045f;
            // rise wraps within height+80, shifted by -40, so a light enters 40 px below the
            // screen and leaves 40 px above it. Each light has its own rise speed, from 6 to 19 px
            // per time unit.
            float rise = (time * (6f + Hash01(i * 71 + 9) * 13f) + ay * height) % (height + 80f) - 40f;
            float x = ax * width + drift;
            float y = height - rise;
            if (y < -40f)
            {
                y += height + 80f;
            }
            float radius = 5f + Hash01(i * 43 + 3) * 18f;
            // Every third light swells with bass and the others swell with treble.
            radius *= 0.86f + intensity * 0.16f + pulse * 0.18f + (i % 3 == 0 ? bass * 0.18f : high * 0.12f);
            float glow = 0.55f + 0.45f * (0.5f + 0.5f * MathF.Sin(time * 0.9f + phase));
            int alpha = Math.Clamp((int)((24f + 72f * glow + pulse * 30f) * brightness * (0.72f + intensity * 0.25f)), 10, 150);
            // The palette index starts from each light's hash and drifts slowly with time, so the
            // hues turn together.
            Color color = PaletteColor(Hash01(i * 61 + 7) + time * 0.012f, Math.Clamp(brightness * 0.95f, 0.35f, 1.5f));
            // Halo first, then core, so the core ends up on top. 14 segments are enough for small
            // blurry discs.
            AddCircle(x, y, radius * 1.45f, 14, Color.FromArgb(Math.Max(5, alpha / 3), color.R, color.G, color.B));
            AddCircle(x, y, radius, 14, Color.FromArgb(alpha, color.R, color.G, color.B));
        }
    }

    /// <summary>
    /// Draws 52 bars rising from the bottom. The left, middle and right groups of bars follow bass,
    /// mid and treble.
    /// </summary>
    private void DrawEqualizerBarsVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 5, 18), brightness),
            ScaleColor(Color.FromArgb(255, 11, 5, 26), brightness),
            ScaleColor(Color.FromArgb(255, 5, 12, 28), brightness),
            ScaleColor(Color.FromArgb(255, 3, 5, 18), brightness));

        const int bars = 52;
        // The gap is 0.22% of the width but at least 1 px, and it is taken out of each slot.
        float gap = Math.Max(1f, width * 0.0022f);
        float slotWidth = width / (float)bars;
        // The tallest possible bar. At intensity 1 it is 51% of the height.
        float baseline = height * (0.38f + intensity * 0.13f);
        for (int i = 0; i < bars; i++)
        {
            float norm = i / (float)(bars - 1);
            // Bars below 22% of the row follow bass, bars below 68% follow mid, and the rest
            // follow treble. Of 52 bars, indices 0 to 11 are bass (11/51 ≈ 0.216).
            float low = norm < 0.22f ? bass : norm < 0.68f ? mid : high;
            float wave = 0.5f + 0.5f * MathF.Sin(time * (1.25f + norm * 0.8f) + i * 0.61f);
            float fine = 0.5f + 0.5f * MathF.Sin(time * 0.63f - i * 0.27f);
            // The base height is 0.08. The band level adds most of the height, and two sine
            // wobbles keep bars moving in silence. The result is held between 0.03 and 1.
            float h = Math.Clamp(0.08f + low * 0.82f + pulse * 0.12f + wave * (0.06f + low * 0.14f) + fine * 0.035f, 0.03f, 1f);
            float barH = Math.Max(3f, baseline * h);
            float x = i * slotWidth + gap * 0.5f;
            float y = height - barH;
            Color top = PaletteColor(norm + time * 0.025f, Math.Clamp(brightness * (0.78f + intensity * 0.22f), 0.35f, 1.5f));
            // The bottom uses half of each top channel and a separate alpha, so bars fade darker
            // and more transparent toward the floor.
            Color bottom = Color.FromArgb(Math.Clamp((int)(95f * brightness), 30, 190), top.R / 2, top.G / 2, top.B / 2);
            AddGradientRect(x, y, Math.Max(1f, slotWidth - gap), barH, top, top, bottom, bottom);
        }
    }

    /// <summary>
    /// Draws a perspective floor grid. Lines converge at a vanishing point on the horizon, cross
    /// lines scroll toward the viewer, and a yellow beat line sweeps down.
    /// </summary>
    private void DrawBeatGridVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 4, 18), brightness),
            ScaleColor(Color.FromArgb(255, 10, 5, 24), brightness),
            ScaleColor(Color.FromArgb(255, 4, 15, 24), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 16), brightness));

        // The horizon sits near 34% of the height and bobs by ±1.5%.
        float horizon = height * (0.34f + MathF.Sin(time * 0.15f) * 0.015f);
        float cx = width * (0.5f + MathF.Sin(time * 0.18f) * 0.035f);
        int lineAlpha = Math.Clamp((int)((70f + pulse * 110f) * brightness * (0.72f + intensity * 0.22f)), 20, 220);
        Color cyan = Color.FromArgb(lineAlpha, 35, 205, 255);
        Color magenta = Color.FromArgb(Math.Max(12, lineAlpha * 3 / 4), 255, 45, 170);

        const int vertical = 17;
        for (int i = 0; i < vertical; i++)
        {
            // 17 lines spread their bottom ends evenly from x = 0 to x = width, all starting from
            // the vanishing point.
            float bottomX = width * i / (float)(vertical - 1);
            Color c = (i & 1) == 0 ? cyan : magenta;
            AddLine(cx, horizon, bottomX, height, 1f + bass * 1.7f, c);
        }

        const int moving = 13;
        // Scroll phase from 0 to 1. Bass makes the floor move faster.
        float offset = (time * (0.32f + bass * 0.25f)) % 1f;
        for (int i = 0; i < moving; i++)
        {
            // Raising to the power 1.8 crowds lines near the horizon, which gives depth. Halfway
            // through the cycle, a line is 0.5^1.8 ≈ 0.287 of the way down from the horizon.
            // Farther lines are also narrower, thinner and fainter.
            float t = MathF.Pow((i / (float)moving + offset) % 1f, 1.8f);
            float y = horizon + t * (height - horizon);
            float halfW = width * (0.05f + t * 0.62f);
            int alpha = Math.Clamp((int)(lineAlpha * (0.35f + t * 0.75f)), 10, 230);
            AddLine(cx - halfW, y, cx + halfW, y, 1f + t * 1.8f + pulse, Color.FromArgb(alpha, 105, 120, 255));
        }

        // Uses the same 1.8 power curve, repeating 0.85 times per unit of scaled time.
        float beatY = horizon + MathF.Pow((time * 0.85f) % 1f, 1.8f) * (height - horizon);
        AddLine(0, beatY, width, beatY, 2f + pulse * 4f, Color.FromArgb(Math.Clamp((int)((45f + pulse * 150f) * brightness), 15, 240), 255, 225, 80));
    }

    /// <summary>
    /// Draws elliptical rings that expand from the center in palette colors. Each ring wobbles with
    /// six lobes, and bass makes the rings expand faster.
    /// </summary>
    private void DrawPulseRingsVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 4, 17), brightness),
            ScaleColor(Color.FromArgb(255, 12, 5, 25), brightness),
            ScaleColor(Color.FromArgb(255, 5, 13, 27), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 16), brightness));

        float cx = width * (0.5f + MathF.Sin(time * 0.17f) * 0.025f);
        float cy = height * (0.5f + MathF.Cos(time * 0.13f) * 0.025f);
        float maxR = MathF.Sqrt(width * width + height * height) * 0.68f;
        const int rings = 13;
        for (int ring = 0; ring < rings; ring++)
        {
            // The same wraparound as the neon tunnel. Bass raises the rate from 0.11 up to 0.18
            // per time unit.
            float norm = (ring / (float)rings + time * (0.11f + bass * 0.07f)) % 1.0f;
            float radius = 18f + norm * maxR;
            float fade = 1f - norm;
            int alpha = Math.Clamp((int)((35f + 165f * fade + pulse * 50f) * brightness * (0.65f + intensity * 0.26f)), 8, 245);
            Color baseColor = PaletteColor(ring / (float)rings + time * 0.018f, Math.Clamp(brightness, 0.35f, 1.4f));
            Color c = Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
            float thickness = 1.1f + fade * 2.4f + bass * 2.8f + pulse * 0.9f;
            const int segments = 68;
            for (int seg = 0; seg < segments; seg++)
            {
                float a1 = seg / (float)segments * MathF.PI * 2f;
                float a2 = (seg + 1) / (float)segments * MathF.PI * 2f;
                // Six bumps per ring, at ±3.5% of the radius. The ring index shifts the phase, so
                // neighboring rings don't wobble in step.
                float wobble1 = 1f + 0.035f * MathF.Sin(a1 * 6f + time * 1.4f + ring);
                float wobble2 = 1f + 0.035f * MathF.Sin(a2 * 6f + time * 1.4f + ring);
                AddLine(cx + MathF.Cos(a1) * radius * 1.35f * wobble1, cy + MathF.Sin(a1) * radius * wobble1,
                    cx + MathF.Cos(a2) * radius * 1.35f * wobble2, cy + MathF.Sin(a2) * radius * wobble2,
                    thickness, c);
            }
        }
    }

    /// <summary>
    /// Draws expanding elliptical rings around a fixed center, whose outlines ripple with a 5-lobe
    /// and a 9-lobe wave.
    /// </summary>
    private void DrawWaveTunnelVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 3, 4, 17), brightness),
            ScaleColor(Color.FromArgb(255, 9, 4, 25), brightness),
            ScaleColor(Color.FromArgb(255, 4, 12, 27), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 16), brightness));

        float cx = width * 0.5f;
        float cy = height * 0.5f;
        float maxR = MathF.Sqrt(width * width + height * height) * 0.62f;
        const int layers = 14;
        for (int layer = 0; layer < layers; layer++)
        {
            float norm = (layer / (float)layers + time * (0.085f + pulse * 0.025f)) % 1f;
            float baseR = 20f + norm * maxR;
            float fade = 1f - norm;
            Color baseColor = layer % 2 == 0 ? Color.FromArgb(255, 45, 215, 255) : Color.FromArgb(255, 255, 55, 180);
            Color c = Color.FromArgb(Math.Clamp((int)((28f + fade * 145f + mid * 35f) * brightness * (0.72f + intensity * 0.24f)), 8, 230), baseColor.R, baseColor.G, baseColor.B);
            const int segments = 72;
            for (int seg = 0; seg < segments; seg++)
            {
                float a1 = seg / (float)segments * MathF.PI * 2f;
                float a2 = (seg + 1) / (float)segments * MathF.PI * 2f;
                // The 5-lobe wave changes the radius by ±9% and the 9-lobe wave by ±3.5%, and the
                // two turn in opposite directions.
                float wave1 = 1f + 0.09f * MathF.Sin(a1 * 5f + time * 1.15f + layer * 0.35f) + 0.035f * MathF.Sin(a1 * 9f - time * 0.8f);
                float wave2 = 1f + 0.09f * MathF.Sin(a2 * 5f + time * 1.15f + layer * 0.35f) + 0.035f * MathF.Sin(a2 * 9f - time * 0.8f);
                AddLine(cx + MathF.Cos(a1) * baseR * 1.45f * wave1, cy + MathF.Sin(a1) * baseR * wave1,
                    cx + MathF.Cos(a2) * baseR * 1.45f * wave2, cy + MathF.Sin(a2) * baseR * wave2,
                    1f + fade * 1.8f + bass * 1.5f, c);
            }
        }
    }

    /// <summary>
    /// Draws colored dots that wander around their hashed spots and pulse with the music. The
    /// larger dots get short faint tails that point toward the screen center.
    /// </summary>
    private void DrawDiscoDotsVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 4, 16), brightness),
            ScaleColor(Color.FromArgb(255, 14, 5, 24), brightness),
            ScaleColor(Color.FromArgb(255, 4, 14, 24), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 15), brightness));

        // Intensity 0.4 to 1.8 gives 101 to 140 dots.
        int count = 90 + (int)(intensity * 28f);
        float cx = width * 0.5f;
        float cy = height * 0.5f;
        for (int i = 0; i < count; i++)
        {
            float ax = Hash01(i * 41 + 3);
            float ay = Hash01(i * 67 + 5);
            float phase = Hash01(i * 83 + 7) * MathF.PI * 2f;
            // Each dot gets a speed offset of ±0.06, so the dots don't move in lockstep.
            float speed = (Hash01(i * 29 + 11) - 0.5f) * 0.12f;
            float x = ax * width + MathF.Sin(time * (0.24f + speed) + phase) * width * 0.035f;
            float y = ay * height + MathF.Cos(time * (0.19f - speed) + phase) * height * 0.045f;
            float radius = 1.8f + Hash01(i * 101 + 13) * 5.5f;
            radius *= 0.9f + pulse * 0.45f + (i % 3 == 0 ? bass * 0.25f : high * 0.18f);
            Color c = PaletteColor(Hash01(i * 59 + 17) + time * 0.02f, Math.Clamp(brightness * (0.8f + intensity * 0.18f), 0.35f, 1.5f));
            int alpha = Math.Clamp((int)((80f + 120f * (0.5f + 0.5f * MathF.Sin(time * 0.9f + phase))) * brightness), 25, 235);
            AddCircle(x, y, radius, 8, Color.FromArgb(alpha, c.R, c.G, c.B));
            if (radius > 4f)
            {
                // The tail runs from the point 94% of the way out from the center to the dot, so
                // its length is 6% of the dot's distance from the center.
                AddLine(cx + (x - cx) * 0.94f, cy + (y - cy) * 0.94f, x, y, 0.6f, Color.FromArgb(Math.Max(8, alpha / 4), c.R, c.G, c.B));
            }
        }
    }

    /// <summary>
    /// Draws falling sparks. Each is a short streak ending in a small dot, mostly orange with every
    /// fourth one blue.
    /// </summary>
    private void DrawSparkShowerVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 8, 4, 15), brightness),
            ScaleColor(Color.FromArgb(255, 17, 6, 14), brightness),
            ScaleColor(Color.FromArgb(255, 7, 8, 20), brightness),
            ScaleColor(Color.FromArgb(255, 4, 4, 15), brightness));

        int count = 90 + (int)(intensity * 32f);
        for (int i = 0; i < count; i++)
        {
            float ax = Hash01(i * 47 + 5);
            float ay = Hash01(i * 73 + 9);
            float speed = 38f + Hash01(i * 89 + 13) * 105f;
            // Sparks fall down the screen at 38 to 143 px per time unit. Pulse speeds them up.
            // They wrap within height+120, offset by -60, so they enter above the top and leave
            // below the bottom.
            float y = (ay * (height + 100f) + time * speed * (0.8f + pulse * 0.7f)) % (height + 120f) - 60f;
            float x = ax * width + MathF.Sin(time * 0.55f + i) * (4f + high * 8f);
            // Treble lengthens the streak trailing above each spark.
            float len = 5f + Hash01(i * 37 + 7) * 21f + high * 18f;
            int alpha = Math.Clamp((int)((90f + Hash01(i * 61 + 17) * 130f + pulse * 35f) * brightness), 25, 255);
            // The green channel takes one of 190, 210 or 230 depending on i % 3, so the orange
            // sparks vary in tone.
            Color c = (i % 4 != 0) ? Color.FromArgb(alpha, 255, 190 + (i % 3) * 20, 75) : Color.FromArgb(alpha, 110, 210, 255);
            AddLine(x, y - len, x + MathF.Sin(i * 0.7f) * 2f, y, 0.8f + high * 1.5f, c);
            AddCircle(x, y, 1.2f + high * 1.8f, 7, c);
        }
    }

    /// <summary>
    /// Displaces a 13x8 lattice of points with sine waves, then draws the edges and some filled
    /// triangles. This looks like a moving wireframe.
    /// </summary>
    private void DrawPolygonMeshVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 5, 18), brightness),
            ScaleColor(Color.FromArgb(255, 11, 6, 25), brightness),
            ScaleColor(Color.FromArgb(255, 5, 14, 28), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 17), brightness));

        const int cols = 12;
        const int rows = 7;
        // Points are computed once into arrays, so the cells that meet at a point share the exact
        // same coordinates and edges stay connected.
        float[,] px = new float[cols + 1, rows + 1];
        float[,] py = new float[cols + 1, rows + 1];
        for (int x = 0; x <= cols; x++)
        {
            for (int y = 0; y <= rows; y++)
            {
                float bx = width * x / (float)cols;
                float by = height * y / (float)rows;
                float wave = x * 0.73f + y * 1.17f;
                // The sideways sway is 1.2% of the width and grows with pulse. The vertical sway
                // is 2.2% of the height and grows with mid.
                float dx = MathF.Sin(time * 0.42f + wave) * width * 0.012f * (0.7f + pulse * 0.6f);
                float dy = MathF.Cos(time * 0.35f - wave * 0.8f) * height * 0.022f * (0.7f + mid * 0.8f);
                px[x, y] = bx + dx;
                py[x, y] = by + dy;
            }
        }

        for (int x = 0; x < cols; x++)
        {
            for (int y = 0; y < rows; y++)
            {
                // Palette position depends on the cell, so color bands run diagonally across the
                // mesh. The divisor 21 is cols+rows+2 and spreads the colors over one palette
                // cycle.
                Color c = PaletteColor((x + y * 0.7f) / 21f + time * 0.012f, Math.Clamp(brightness * (0.75f + intensity * 0.18f), 0.35f, 1.45f));
                int alpha = Math.Clamp((int)((44f + pulse * 65f + ((x + y) % 3) * 10f) * brightness), 15, 160);
                Color line = Color.FromArgb(alpha, c.R, c.G, c.B);
                // Each cell draws its top, left and diagonal edges, and each edge's width reacts
                // to treble, mid or bass.
                AddLine(px[x, y], py[x, y], px[x + 1, y], py[x + 1, y], 0.8f + high * 0.9f, line);
                AddLine(px[x, y], py[x, y], px[x, y + 1], py[x, y + 1], 0.8f + mid * 0.8f, line);
                AddLine(px[x, y], py[x, y], px[x + 1, y + 1], py[x + 1, y + 1], 0.6f + bass * 0.8f, Color.FromArgb(Math.Max(8, alpha * 2 / 3), c.R, c.G, c.B));
                // Every fourth cell along the diagonals gets a faint filled triangle, with alpha
                // between 5 and 55.
                if (((x + y) % 4) == 0)
                {
                    int fill = Math.Clamp((int)((10f + pulse * 20f) * intensity * brightness), 5, 55);
                    AddTriangle(px[x, y], py[x, y], px[x + 1, y], py[x + 1, y], px[x + 1, y + 1], py[x + 1, y + 1], Color.FromArgb(fill, c.R, c.G, c.B));
                }
            }
        }
    }

    /// <summary>
    /// Draws a glowing moon near the top right, then seven thick translucent bands of mist across
    /// the lower middle.
    /// </summary>
    private void DrawMoonlightMistVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 3, 7, 20), brightness),
            ScaleColor(Color.FromArgb(255, 7, 12, 34), brightness),
            ScaleColor(Color.FromArgb(255, 15, 20, 42), brightness),
            ScaleColor(Color.FromArgb(255, 5, 11, 28), brightness));

        float moonX = width * (0.78f + 0.015f * MathF.Sin(time * 0.13f));
        float moonY = height * (0.21f + 0.012f * MathF.Cos(time * 0.11f));
        float moonR = Math.Min(width, height) * (0.045f + pulse * 0.006f);
        int moonAlpha = Math.Clamp((int)((120f + high * 65f) * brightness), 45, 220);
        // The halo has five rings, outermost and faintest first. Layer 4 has 2.52 times the moon
        // radius and alpha/6, layer 0 matches the moon radius with alpha/2. The opaque disc is
        // drawn last.
        for (int layer = 4; layer >= 0; layer--)
        {
            float r = moonR * (1f + layer * 0.38f);
            int a = Math.Max(8, moonAlpha / (layer + 2));
            AddCircle(moonX, moonY, r, 32, Color.FromArgb(a, 155, 195, 255));
        }
        AddCircle(moonX, moonY, moonR, 36, Color.FromArgb(Math.Clamp((int)(220f * brightness), 90, 255), 225, 235, 255));

        const int bands = 7;
        for (int b = 0; b < bands; b++)
        {
            float baseY = height * (0.42f + b * 0.075f);
            float amp = height * (0.018f + b * 0.0025f) * (0.9f + mid * 0.35f + intensity * 0.12f);
            float phase = b * 0.91f;
            int alpha = Math.Clamp((int)((24f + b * 5f + pulse * 20f) * brightness * (0.75f + intensity * 0.18f)), 7, 95);
            Color c = b % 2 == 0 ? Color.FromArgb(alpha, 125, 175, 225) : Color.FromArgb(alpha, 125, 130, 205);
            // The bands are thick (8 to 32 px plus bass) and faint (alpha at most 95), so where
            // they overlap they look like mist rather than lines.
            float thickness = 8f + b * 4f + bass * 5f;
            const int segments = 72;
            for (int seg = 0; seg < segments; seg++)
            {
                float x1 = width * seg / (float)segments;
                float x2 = width * (seg + 1) / (float)segments;
                float y1 = baseY + amp * MathF.Sin(seg * 0.13f + time * (0.16f + b * 0.012f) + phase) + amp * 0.45f * MathF.Cos(seg * 0.055f - time * 0.09f + phase);
                float y2 = baseY + amp * MathF.Sin((seg + 1) * 0.13f + time * (0.16f + b * 0.012f) + phase) + amp * 0.45f * MathF.Cos((seg + 1) * 0.055f - time * 0.09f + phase);
                AddLine(x1, y1, x2, y2, thickness, c);
            }
        }
    }

    /// <summary>
    /// Draws 18 vertical beams of light that sway, fading from transparent at the top to colored at
    /// the bottom, each with a thin bright center line.
    /// </summary>
    private void DrawVerticalLightBeamsVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 5, 18), brightness),
            ScaleColor(Color.FromArgb(255, 12, 6, 26), brightness),
            ScaleColor(Color.FromArgb(255, 5, 12, 26), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 16), brightness));

        int beamCount = 18;
        for (int i = 0; i < beamCount; i++)
        {
            float phase = Hash01(i * 47 + 9);
            // Beams sit evenly in the centers of 18 slots. The hashed phase sets each beam's sway
            // speed, width and alpha.
            float baseX = (i + 0.5f) / beamCount * width;
            float sway = MathF.Sin(time * (0.18f + phase * 0.16f) + i * 1.27f) * width * (0.012f + phase * 0.015f);
            float beamW = width * (0.018f + phase * 0.032f) * (0.9f + bass * 0.22f);
            float x = baseX + sway - beamW * 0.5f;
            int alpha = Math.Clamp((int)((18f + phase * 50f + pulse * 35f) * brightness * (0.78f + intensity * 0.2f)), 6, 125);
            Color color = (i % 3) switch
            {
                0 => Color.FromArgb(alpha, 50, 215, 255),
                1 => Color.FromArgb(alpha, 255, 55, 190),
                _ => Color.FromArgb(alpha, 150, 100, 255),
            };
            // AddGradientRect takes corners in the order top-left, top-right, bottom-right,
            // bottom-left. The two top corners get alpha 0, so each beam fades out toward the top.
            AddGradientRect(x, 0, beamW, height,
                Color.FromArgb(0, color.R, color.G, color.B),
                Color.FromArgb(0, color.R, color.G, color.B),
                Color.FromArgb(alpha, color.R, color.G, color.B),
                Color.FromArgb(alpha, color.R, color.G, color.B));
            // The center line leans by a fifth of the sway toward the bottom. Its alpha is the
            // beam's plus 28, capped at 180.
            AddLine(x + beamW * 0.5f, 0, x + beamW * 0.5f + sway * 0.2f, height, 0.8f + high * 1.3f,
                Color.FromArgb(Math.Min(180, alpha + 28), color.R, color.G, color.B));
        }
    }

    /// <summary>
    /// Fills the screen with an 18x10 grid of solid-color tiles. Each tile's palette color and
    /// brightness shift with a moving pattern and the music.
    /// </summary>
    private void DrawColorPulseVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        const int cols = 18;
        const int rows = 10;
        float cw = width / (float)cols;
        float ch = height / (float)rows;
        float phase = time * 0.16f;
        float amp = 1f + pulse * (0.65f + intensity * 0.22f);
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                // Dividing by cols-1 and rows-1 makes the last column and row reach exactly 1.
                float u = col / (float)(cols - 1);
                float v = row / (float)(rows - 1);
                float twinkle = 0.5f + 0.5f * MathF.Sin(u * 4.2f + v * 2.6f + phase * 5f);
                float heat = 0.45f + 0.55f * MathF.Sin(time * 0.72f + col * 0.43f - row * 0.31f);
                float t = phase + u * 0.18f + v * 0.11f + twinkle * 0.1f + high * 0.05f;
                // Brightness combines the twinkle pattern, a diagonal heat wave, bass and mid,
                // multiplied by amp. It stays between 0.16 and 1.55 so no tile goes fully black.
                float i = Math.Clamp((0.33f + twinkle * 0.42f + heat * 0.18f + bass * 0.15f + mid * 0.1f) * brightness * amp * (0.7f + intensity * 0.22f), 0.16f, 1.55f);
                Color c = PaletteColor(t, i);
                AddSolidRect(col * cw, row * ch, cw + 1f, ch + 1f, c);
            }
        }
    }

    /// <summary>
    /// Sends a fan of laser beams from a point near the bottom, which slides from side to side, to
    /// sweeping targets near the top. A bright dot sits at the origin.
    /// </summary>
    private void DrawLaserSweepVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 2, 4, 13), brightness),
            ScaleColor(Color.FromArgb(255, 5, 3, 15), brightness),
            ScaleColor(Color.FromArgb(255, 3, 7, 18), brightness),
            ScaleColor(Color.FromArgb(255, 2, 3, 11), brightness));

        float originX = width * (0.5f + 0.16f * MathF.Sin(time * 0.17f));
        float originY = height * 0.94f;
        // Intensity 0.4 to 1.8 gives 12 to 16 beams, because the cast truncates.
        int beams = 11 + (int)(intensity * 3f);
        for (int i = 0; i < beams; i++)
        {
            // spread runs from -0.5 for the first beam to +0.5 for the last. With 14 beams, beam 0
            // gets -6.5/13 = -0.5. The Math.Max guard keeps the divisor at least 1.
            float spread = (i - (beams - 1) * 0.5f) / Math.Max(1f, beams - 1f);
            float sweep = MathF.Sin(time * (0.34f + i % 3 * 0.035f) + i * 0.53f) * 0.34f;
            float x = width * (0.5f + spread * 0.76f + sweep * 0.22f);
            // Targets sit between 4% and 24% of the height, fixed per beam by its hash.
            float y = height * (0.04f + 0.20f * Hash01(i * 31 + 7));
            Color c = (i % 4) switch
            {
                0 => Color.FromArgb(255, 30, 255, 160),
                1 => Color.FromArgb(255, 50, 200, 255),
                2 => Color.FromArgb(255, 255, 45, 185),
                _ => Color.FromArgb(255, 160, 80, 255),
            };
            // Even beams brighten with bass and odd beams with treble.
            int alpha = Math.Clamp((int)((55f + pulse * 90f + (i % 2 == 0 ? bass : high) * 70f) * brightness * (0.72f + intensity * 0.22f)), 18, 235);
            Color core = Color.FromArgb(alpha, c.R, c.G, c.B);
            // Each beam is drawn twice: first a thin core line, then a wider line at a fifth of
            // its alpha as glow. The glow is drawn after the core.
            AddLine(originX, originY, x, y, 1f + pulse * 1.2f, core);
            AddLine(originX, originY, x, y, 3.4f + bass * 3f, Color.FromArgb(Math.Max(6, alpha / 5), core.R, core.G, core.B));
        }
        AddCircle(originX, originY, 7f + bass * 6f, 18, Color.FromArgb(Math.Clamp((int)((85f + pulse * 100f) * brightness), 25, 220), 235, 245, 255));
    }

    /// <summary>
    /// Draws seven wavy horizontal ribbons. Their swing follows bass, mid or treble depending on
    /// their row.
    /// </summary>
    private void DrawSpectrumRibbonVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 4, 5, 18), brightness),
            ScaleColor(Color.FromArgb(255, 9, 7, 26), brightness),
            ScaleColor(Color.FromArgb(255, 4, 14, 27), brightness),
            ScaleColor(Color.FromArgb(255, 3, 5, 17), brightness));

        const int ribbons = 7;
        for (int ribbon = 0; ribbon < ribbons; ribbon++)
        {
            float baseY = height * (0.22f + ribbon * 0.095f);
            float amp = height * (0.018f + ribbon * 0.002f);
            // Ribbons 0 and 1 follow bass, ribbons 2 to 4 mid, and ribbons 5 and 6 treble.
            float low = ribbon < 2 ? bass : ribbon < 5 ? mid : high;
            // Band level can triple the swing (1 + 2.1 at full level). Pulse and intensity scale
            // it further.
            float gain = amp * (1f + low * 2.1f + pulse * 0.35f) * (0.72f + intensity * 0.24f);
            Color color = PaletteColor(ribbon / (float)ribbons + time * 0.018f, Math.Clamp(brightness * 1.05f, 0.4f, 1.45f));
            Color glow = Color.FromArgb(Math.Clamp((int)((72f + low * 95f + pulse * 32f) * brightness), 20, 235), color.R, color.G, color.B);
            float thickness = 1.3f + low * 2.3f + intensity * 0.35f;
            const int segments = 96;
            for (int segment = 0; segment < segments; segment++)
            {
                float x1 = width * segment / (float)segments;
                float x2 = width * (segment + 1) / (float)segments;
                float n1 = segment / (float)segments;
                float n2 = (segment + 1) / (float)segments;
                // Wave frequency rises with the ribbon index, and an 11-half-cycle ripple moving
                // the other way is added on top. Shared x positions keep the segments connected.
                float y1 = baseY + gain * MathF.Sin(n1 * MathF.PI * (4f + ribbon * 0.45f) + time * (0.55f + ribbon * 0.04f) + ribbon * 0.8f) + gain * 0.42f * MathF.Sin(n1 * MathF.PI * 11f - time * 0.31f);
                float y2 = baseY + gain * MathF.Sin(n2 * MathF.PI * (4f + ribbon * 0.45f) + time * (0.55f + ribbon * 0.04f) + ribbon * 0.8f) + gain * 0.42f * MathF.Sin(n2 * MathF.PI * 11f - time * 0.31f);
                AddLine(x1, y1, x2, y2, thickness, glow);
            }
        }
    }

    /// <summary>
    /// Draws a row of flickering flame triangles rising from just below the bottom edge over a
    /// dark-to-ember gradient, plus rising sparks.
    /// </summary>
    private void DrawFireGlowVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 5, 3, 8), brightness),
            ScaleColor(Color.FromArgb(255, 10, 3, 8), brightness),
            ScaleColor(Color.FromArgb(255, 55, 10, 4), brightness),
            ScaleColor(Color.FromArgb(255, 35, 6, 3), brightness));

        // Intensity 0.4 to 1.8 gives 62 to 87 flames, spaced evenly across the width.
        int flames = 55 + (int)(intensity * 18f);
        for (int i = 0; i < flames; i++)
        {
            float seed = Hash01(i * 67 + 5);
            float centerX = (i + 0.5f) / flames * width + MathF.Sin(time * (0.8f + seed) + i) * width * 0.008f;
            float baseY = height + 8f;
            // Flame height is 8% to 30% of the screen height before bass, pulse and intensity
            // scale it.
            float flameH = height * (0.08f + seed * 0.22f) * (0.8f + bass * 0.75f + pulse * 0.35f) * (0.78f + intensity * 0.25f);
            float topX = centerX + MathF.Sin(time * (1.15f + seed * 0.8f) + i * 0.57f) * flameH * 0.16f;
            float halfW = width * (0.004f + seed * 0.008f);
            int alpha = Math.Clamp((int)((70f + seed * 110f + pulse * 40f) * brightness), 20, 235);
            Color outer = Color.FromArgb(Math.Max(8, alpha / 2), 255, 70 + (int)(seed * 45f), 10);
            Color inner = Color.FromArgb(alpha, 255, 185 + (int)(seed * 55f), 35);
            // The outer triangle is wide, half as opaque, and full height. The inner triangle is
            // narrower, brighter, 72% as tall, and drawn over it.
            AddTriangle(centerX - halfW * 1.8f, baseY, centerX + halfW * 1.8f, baseY, topX, baseY - flameH, outer);
            AddTriangle(centerX - halfW * 0.8f, baseY, centerX + halfW * 0.8f, baseY, topX, baseY - flameH * 0.72f, inner);
        }

        int sparks = 42;
        for (int i = 0; i < sparks; i++)
        {
            float seed = Hash01(i * 43 + 11);
            float speed = 22f + Hash01(i * 79 + 13) * 72f;
            // Sparks rise from the bottom edge and wrap every half screen height, so they stay in
            // the lower half.
            float y = height - ((Hash01(i * 29 + 17) * height * 0.48f + time * speed) % (height * 0.5f));
            float x = seed * width + MathF.Sin(time * 0.75f + i) * 6f;
            float r = 1f + high * 2.2f + Hash01(i * 61 + 19) * 1.8f;
            int alpha = Math.Clamp((int)((55f + high * 100f + pulse * 45f) * brightness), 15, 230);
            AddCircle(x, y, r, 7, Color.FromArgb(alpha, 255, 180, 50));
        }
    }

    /// <summary>
    /// Draws six-armed snowflakes at fixed hashed spots. They spin slowly and grow and brighten
    /// with treble.
    /// </summary>
    private void DrawIceCrystalVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 3, 10, 22), brightness),
            ScaleColor(Color.FromArgb(255, 8, 18, 36), brightness),
            ScaleColor(Color.FromArgb(255, 5, 26, 42), brightness),
            ScaleColor(Color.FromArgb(255, 2, 11, 24), brightness));

        int count = 24 + (int)(intensity * 8f);
        for (int i = 0; i < count; i++)
        {
            float cx = Hash01(i * 53 + 7) * width;
            float cy = Hash01(i * 89 + 11) * height;
            // The radius is 8 to 32 px, then scaled by treble and pulse.
            float r = 8f + Hash01(i * 101 + 13) * 24f;
            r *= 0.92f + high * 0.38f + pulse * 0.12f;
            float spin = time * (0.08f + Hash01(i * 37 + 17) * 0.13f) + i * 0.73f;
            Color color = i % 3 == 0 ? Color.FromArgb(255, 180, 235, 255) : Color.FromArgb(255, 90, 190, 255);
            int alpha = Math.Clamp((int)((50f + high * 90f + Hash01(i * 41 + 19) * 70f) * brightness), 18, 225);
            Color c = Color.FromArgb(alpha, color.R, color.G, color.B);
            for (int arm = 0; arm < 6; arm++)
            {
                float a = spin + arm / 6f * MathF.PI * 2f;
                float x = cx + MathF.Cos(a) * r;
                float y = cy + MathF.Sin(a) * r;
                AddLine(cx, cy, x, y, 0.9f + high * 1.1f, c);
                // Each arm has two side branches starting 58% of the way out. They are a quarter
                // of the radius long, angle off by ±0.62 radians, and use two thirds of the arm's
                // alpha.
                float branchX = cx + MathF.Cos(a) * r * 0.58f;
                float branchY = cy + MathF.Sin(a) * r * 0.58f;
                float branchR = r * 0.24f;
                AddLine(branchX, branchY, branchX + MathF.Cos(a + 0.62f) * branchR, branchY + MathF.Sin(a + 0.62f) * branchR, 0.7f, Color.FromArgb(Math.Max(8, alpha * 2 / 3), c.R, c.G, c.B));
                AddLine(branchX, branchY, branchX + MathF.Cos(a - 0.62f) * branchR, branchY + MathF.Sin(a - 0.62f) * branchR, 0.7f, Color.FromArgb(Math.Max(8, alpha * 2 / 3), c.R, c.G, c.B));
            }
            // The center dot's alpha is the flake's plus 25, capped at 255.
            AddCircle(cx, cy, 1.5f + high * 1.5f, 8, Color.FromArgb(Math.Min(255, alpha + 25), 220, 245, 255));
        }
    }

    /// <summary>
    /// Draws lightning bolts that change shape a few times per second, and a full-screen flash when
    /// treble is strong.
    /// </summary>
    private void DrawElectricStormVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 5, 5, 18), brightness),
            ScaleColor(Color.FromArgb(255, 12, 7, 28), brightness),
            ScaleColor(Color.FromArgb(255, 6, 10, 25), brightness),
            ScaleColor(Color.FromArgb(255, 3, 4, 15), brightness));

        // Every hash below includes strike, so a bolt keeps its shape and place for the whole time
        // window and jumps to a new one when strike goes up. That happens 2.2 times per unit of
        // scaled time.
        int strike = (int)MathF.Floor(time * 2.2f);
        int bolts = 4 + (int)(intensity * 2f);
        float local = Math.Clamp(0.35f + high * 1.25f + pulse * 0.55f, 0.2f, 1.8f);
        for (int bolt = 0; bolt < bolts; bolt++)
        {
            // A bolt is drawn only when its hash is at or below this threshold. More treble raises
            // the threshold, so more bolts pass.
            float boltArrival = 0.46f + high * 0.22f;
            if (Hash01((strike + bolt * 7) * 73 + 11) > boltArrival)
            {
                continue;
            }

            float x0 = Hash01((strike + bolt * 13) * 97 + 19) * width;
            float yStart = -10f;
            // Bolts start 10 px above the top edge and end between 42% and 94% of the height.
            float yEnd = height * (0.42f + Hash01((strike + bolt * 17) * 59 + 23) * 0.52f);
            // Each bolt has 9 to 16 zigzag segments, with evenly spaced y steps from 0 to yEnd.
            int segments = 9 + (int)(Hash01((strike + bolt) * 41 + 29) * 8f);
            int alpha = Math.Clamp((int)(190f * local * brightness), 35, 255);
            Color core = (bolt % 2 == 0) ? Color.FromArgb(alpha, 210, 225, 255) : Color.FromArgb(alpha, 170, 145, 255);
            float prevX = x0;
            float prevY = yStart;
            for (int seg = 1; seg <= segments; seg++)
            {
                float y = yEnd * seg / segments;
                // Each vertex jumps sideways by up to ±3.75% of the width, plus a small sine bend.
                float jitter = (Hash01(strike * 997 + bolt * 101 + seg * 17) - 0.5f) * width * 0.075f;
                float x = x0 + jitter + MathF.Sin(seg * 1.31f + bolt) * width * 0.012f;
                // The wide, faint glow line (alpha/7) goes down before the thin core on every
                // segment, so the core stays visible.
                AddLine(prevX, prevY, x, y, 4.5f + high * 3f, Color.FromArgb(Math.Max(8, alpha / 7), core.R, core.G, core.B));
                AddLine(prevX, prevY, x, y, 1f + high * 1.2f, core);
                prevX = x;
                prevY = y;
            }
        }
        // The flash grows with the square of treble. At high 1 and brightness 1 its alpha is 38,
        // and it is capped at 45. With no treble it is skipped.
        int flashAlpha = Math.Clamp((int)(high * high * 38f * brightness), 0, 45);
        if (flashAlpha > 0)
        {
            AddSolidRect(0, 0, width, height, Color.FromArgb(flashAlpha, 165, 180, 255));
        }
    }

    /// <summary>
    /// Draws five flowing aurora bands, each six layers deep, then scatters faint twinkling star
    /// dots over them.
    /// </summary>
    private void DrawAuroraFlow2Vbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 2, 8, 24), brightness),
            ScaleColor(Color.FromArgb(255, 11, 6, 33), brightness),
            ScaleColor(Color.FromArgb(255, 8, 22, 38), brightness),
            ScaleColor(Color.FromArgb(255, 2, 12, 27), brightness));

        for (int band = 0; band < 5; band++)
        {
            float baseY = height * (0.25f + band * 0.105f);
            float amplitude = height * (0.042f + band * 0.006f) * (0.85f + bass * 0.55f + intensity * 0.22f);
            float phase = band * 1.19f;
            Color color = band switch
            {
                0 => Color.FromArgb(255, 40, 255, 185),
                1 => Color.FromArgb(255, 55, 175, 255),
                2 => Color.FromArgb(255, 190, 75, 255),
                3 => Color.FromArgb(255, 35, 235, 215),
                _ => Color.FromArgb(255, 255, 75, 180),
            };

            for (int layer = 5; layer >= 0; layer--)
            {
                // Alpha is divided by 1 + 0.55*layer. Layer 5 gets about 27% of layer 0's alpha
                // and is 17 px thicker. The clamp holds alpha between 5 and 185.
                Color c = Color.FromArgb(Math.Clamp((int)((24f + pulse * 38f + mid * 26f) * brightness * (0.65f + intensity * 0.18f) / (1f + layer * 0.55f)), 5, 185), color.R, color.G, color.B);
                float thickness = 1.5f + layer * 3.4f + pulse * 1.2f;
                const int segments = 120;
                for (int segment = 0; segment < segments; segment++)
                {
                    float x1 = width * segment / (float)segments;
                    float x2 = width * (segment + 1) / (float)segments;
                    float y1 = baseY + amplitude * MathF.Sin(segment * 0.085f + time * (0.56f - band * 0.035f) + phase) + amplitude * 0.46f * MathF.Sin(segment * 0.21f - time * 0.34f + phase);
                    float y2 = baseY + amplitude * MathF.Sin((segment + 1) * 0.085f + time * (0.56f - band * 0.035f) + phase) + amplitude * 0.46f * MathF.Sin((segment + 1) * 0.21f - time * 0.34f + phase);
                    AddLine(x1, y1, x2, y2, thickness, c);
                }
            }
        }

        // The 70 star dots sit at fixed hashed spots. Each pulses at its own rate, and treble
        // makes them brighter and larger.
        const int rays = 70;
        for (int i = 0; i < rays; i++)
        {
            float x = Hash01(i * 43 + 7) * width;
            float y = Hash01(i * 71 + 13) * height;
            float pulseStar = 0.5f + 0.5f * MathF.Sin(time * (0.4f + Hash01(i * 37 + 5)) + i);
            int alpha = Math.Clamp((int)((18f + pulseStar * 48f + high * 45f) * brightness), 5, 120);
            AddSolidRect(x, y, 1f + high * 1.1f, 1f + high * 1.1f, Color.FromArgb(alpha, 190, 225, 255));
        }
    }

    /// <summary>
    /// Draws a spiral galaxy around a drifting center: stars placed along four twisted arms, five
    /// faint elliptical rings, and a glowing core.
    /// </summary>
    private void DrawGalaxyDriftVbo(int width, int height, float time, float pulse, float bass, float mid, float high, float brightness, float intensity)
    {
        AddGradientRect(0, 0, width, height,
            ScaleColor(Color.FromArgb(255, 2, 3, 15), brightness),
            ScaleColor(Color.FromArgb(255, 10, 4, 24), brightness),
            ScaleColor(Color.FromArgb(255, 3, 9, 26), brightness),
            ScaleColor(Color.FromArgb(255, 2, 3, 14), brightness));

        float cx = width * (0.5f + 0.025f * MathF.Sin(time * 0.09f));
        float cy = height * (0.48f + 0.02f * MathF.Cos(time * 0.08f));
        float maxR = Math.Min(width, height) * 0.63f;
        int stars = 220 + (int)(intensity * 40f);
        for (int i = 0; i < stars; i++)
        {
            // The square root pushes hashed values toward 1, which spreads stars outward instead
            // of crowding them at the core.
            float radiusSeed = MathF.Sqrt(Hash01(i * 73 + 5));
            // i % 4 picks one of four arms a quarter turn apart. The added radiusSeed*5.8 twists
            // stars farther out around the center, which makes the spiral, and time turns the
            // whole galaxy slowly.
            float angle = (i % 4) / 4f * MathF.PI * 2f + radiusSeed * 5.8f + Hash01(i * 47 + 9) * 1.1f + time * 0.055f;
            float r = radiusSeed * maxR;
            // The 1.38 and 0.7 factors flatten the disc into an ellipse wider than tall, so the
            // galaxy looks tilted.
            float x = cx + MathF.Cos(angle) * r * 1.38f;
            float y = cy + MathF.Sin(angle) * r * 0.7f;
            float size = 0.8f + Hash01(i * 101 + 17) * 2.2f;
            size *= 0.9f + high * 0.35f;
            Color color = i % 5 == 0 ? Color.FromArgb(255, 255, 170, 225) : Color.FromArgb(255, 145, 195, 255);
            // Inner stars (small radiusSeed) get up to 125 more alpha, which brightens the core.
            int alpha = Math.Clamp((int)((45f + (1f - radiusSeed) * 125f + pulse * 35f) * brightness), 12, 230);
            AddSolidRect(x, y, size, size, Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        const int arms = 5;
        for (int arm = 0; arm < arms; arm++)
        {
            // Ring radii go from 18% to 70% of maxR. Bass widens them only slightly (3%).
            float radius = maxR * (0.18f + arm * 0.13f) * (1f + bass * 0.03f);
            Color color = PaletteColor(arm * 0.15f + time * 0.01f, Math.Clamp(brightness * 0.95f, 0.35f, 1.4f));
            int alpha = Math.Clamp((int)((14f + mid * 28f + pulse * 18f) * brightness), 5, 85);
            const int segments = 64;
            for (int seg = 0; seg < segments; seg++)
            {
                float a1 = seg / (float)segments * MathF.PI * 2f + time * 0.035f;
                float a2 = (seg + 1) / (float)segments * MathF.PI * 2f + time * 0.035f;
                AddLine(cx + MathF.Cos(a1) * radius * 1.42f, cy + MathF.Sin(a1) * radius * 0.72f,
                    cx + MathF.Cos(a2) * radius * 1.42f, cy + MathF.Sin(a2) * radius * 0.72f,
                    2.2f + arm * 0.4f, Color.FromArgb(alpha, color.R, color.G, color.B));
            }
        }
        // The core dot is drawn last, so it covers the stars and rings where they meet.
        AddCircle(cx, cy, 8f + bass * 7f, 24, Color.FromArgb(Math.Clamp((int)((75f + pulse * 85f) * brightness), 20, 220), 235, 225, 255));
    }

    /// <summary>
    /// Builds a filled disc as a fan of triangles around the center, using 3 vertices per segment
    /// (14 segments give 42 vertices). Zero radius, fewer than 3 segments, or full transparency
    /// queue nothing.
    /// </summary>
    private void AddCircle(float centerX, float centerY, float radius, int segments, Color color)
    {
        if (radius <= 0f || segments < 3 || color.A == 0)
        {
            return;
        }

        float step = MathF.PI * 2f / segments;
        for (int i = 0; i < segments; i++)
        {
            float a1 = i * step;
            float a2 = (i + 1) * step;
            AddTriangle(
                centerX, centerY,
                centerX + MathF.Cos(a1) * radius, centerY + MathF.Sin(a1) * radius,
                centerX + MathF.Cos(a2) * radius, centerY + MathF.Sin(a2) * radius,
                color);
        }
    }

    /// <summary>
    /// Queues two triangles split along the top-left to bottom-right diagonal, with corner colors
    /// in clockwise order. GL blends colors within each triangle, so four different corner colors
    /// blend per triangle rather than smoothly across the whole rectangle.
    /// </summary>
    private void AddGradientRect(float x, float y, float width, float height, Color topLeft, Color topRight, Color bottomRight, Color bottomLeft)
    {
        AddVertex(x, y, 0, 0, topLeft);
        AddVertex(x + width, y, 0, 0, topRight);
        AddVertex(x + width, y + height, 0, 0, bottomRight);
        AddVertex(x, y, 0, 0, topLeft);
        AddVertex(x + width, y + height, 0, 0, bottomRight);
        AddVertex(x, y + height, 0, 0, bottomLeft);
    }

    /// <summary>
    /// Scales RGB and keeps alpha as it is, with the factor held between 0 and 2. For example, (12,
    /// 10, 42) at 1.3 becomes (16, 13, 55) after rounding.
    /// </summary>
    private static Color ScaleColor(Color color, float brightness)
    {
        brightness = Math.Clamp(brightness, 0f, 2f);
        return Color.FromArgb(
            color.A,
            ClampByte((int)MathF.Round(color.R * brightness)),
            ClampByte((int)MathF.Round(color.G * brightness)),
            ClampByte((int)MathF.Round(color.B * brightness)));
    }

    /// <summary>
    /// A cosine palette. Each channel makes one full cycle per unit of t, so t and t+1 give the
    /// same color and callers can let t grow without wrapping it. At t = 0 and intensity 1 the
    /// result is RGB (221, 87, 94). Alpha is always 255, and callers rebuild the color with their
    /// own alpha.
    /// </summary>
    private static Color PaletteColor(float t, float intensity)
    {
        float r = 0.18f + 0.34f * MathF.Cos(6.28318f * (t + 0.02f));
        float g = 0.13f + 0.28f * MathF.Cos(6.28318f * (t + 0.30f));
        float b = 0.30f + 0.40f * MathF.Cos(6.28318f * (t + 0.58f));
        // The offsets move each channel up before intensity scales it. Clamping to 0..1 keeps the
        // byte conversion below in range.
        r = Math.Clamp((r + 0.35f) * intensity, 0f, 1f);
        g = Math.Clamp((g + 0.30f) * intensity, 0f, 1f);
        b = Math.Clamp((b + 0.42f) * intensity, 0f, 1f);
        return Color.FromArgb(255, (int)(r * 255f), (int)(g * 255f), (int)(b * 255f));
    }

    /// <summary>
    /// A stateless integer hash. The same n always gives the same value, which lets effects keep
    /// fixed per-item randomness from frame to frame. Callers vary the multiplier and offset so
    /// that different properties of one item don't match.
    /// </summary>
    private static float Hash01(int n)
    {
        // The multiplications must wrap around modulo 2^32 without overflow checks.
        unchecked
        {
            uint h = (uint)n;
            h ^= h >> 16;
            h *= 0x7feb352d;
            h ^= h >> 15;
            h *= 0x846ca68b;
            h ^= h >> 16;
            // Keeps the low 24 bits and divides by 2^24-1, giving a result from 0 to 1 inclusive.
            // A float holds every 24-bit integer exactly, so no precision is lost before the
            // division.
            return (h & 0x00ffffff) / 16777215f;
        }
    }

    private static int ClampByte(int value)
    {
        return Math.Clamp(value, 0, 255);
    }

    /// <summary>
    /// Queues an axis-aligned rectangle as two triangles. Rectangles with zero or negative size are
    /// skipped. Nothing appears until FlushSolid runs.
    /// </summary>
    public void AddSolidRect(float x, float y, float width, float height, Color color)
    {
        if (width <= 0f || height <= 0f)
        {
            return;
        }

        AddVertex(x, y, 0, 0, color);
        AddVertex(x + width, y, 0, 0, color);
        AddVertex(x + width, y + height, 0, 0, color);
        AddVertex(x, y, 0, 0, color);
        AddVertex(x + width, y + height, 0, 0, color);
        AddVertex(x, y + height, 0, 0, color);
    }

    /// <summary>
    /// Queues a thick line as a quad: both endpoints are offset by half the thickness along the
    /// line's normal. For (0,0) to (10,0) at thickness 2: len = 10, nx = 0, ny = 1, so the corners
    /// lie at y = ±1. Zero-length lines are skipped, because the normal would divide by zero.
    /// </summary>
    public void AddLine(float x1, float y1, float x2, float y2, float thickness, Color color)
    {
        float dx = x2 - x1;
        float dy = y2 - y1;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len < 0.001f)
        {
            return;
        }

        float nx = -dy / len * thickness * 0.5f;
        float ny = dx / len * thickness * 0.5f;
        AddTriangle(x1 + nx, y1 + ny, x2 + nx, y2 + ny, x2 - nx, y2 - ny, color);
        AddTriangle(x1 + nx, y1 + ny, x2 - nx, y2 - ny, x1 - nx, y1 - ny, color);
    }

    /// <summary>
    /// Draws every pending solid triangle with texturing off and then empties the list. width and
    /// height become the pixel-to-clip scale in the shader, so they must match the viewport the
    /// vertices were computed for.
    /// </summary>
    public void FlushSolid(int width, int height)
    {
        if (_solidVertices.Count == 0)
        {
            return;
        }

        GL.UseProgram(_program);
        GL.Uniform2(_uViewport, (float)Math.Max(1, width), (float)Math.Max(1, height));
        GL.Uniform1(_uUseTexture, 0);
        // The sampler stays on unit 0 even in solid mode, the same unit DrawText binds.
        GL.Uniform1(_uTexture, 0);

        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // Copies the list into an array for upload. BufferData then reallocates the buffer to
        // exactly this size, and the vertex count is the float count divided by 8.
        float[] data = _solidVertices.ToArray();
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.DynamicDraw);
        GL.DrawArrays(PrimitiveType.Triangles, 0, data.Length / 8);
        _solidVertices.Clear();
    }

    /// <summary>
    /// Returns the size of the cached text texture, building and caching it if needed, so the first
    /// call for a string also uploads a texture. The size is in unscaled pixels and includes 3 px
    /// of padding on each side.
    /// </summary>
    public SizeF MeasureText(string text, string fontFamily, float pixelSize, FontStyle style = FontStyle.Regular)
    {
        TextTexture texture = GetTextTexture(text, fontFamily, pixelSize, style);
        return new SizeF(texture.Width, texture.Height);
    }

    /// <summary>
    /// Draws one cached text texture as a quad, with its top left (padding included) at x, y and
    /// scaled by scale. Pending solid geometry is flushed first, so earlier shapes end up under the
    /// text. The quad replaces the buffer's content but leaves the pending list alone.
    /// </summary>
    public void DrawText(string text, string fontFamily, float pixelSize, FontStyle style, float x, float y, Color color, float scale, int viewportWidth, int viewportHeight)
    {
        if (string.IsNullOrEmpty(text) || scale <= 0f)
        {
            return;
        }

        FlushSolid(viewportWidth, viewportHeight);
        TextTexture texture = GetTextTexture(text, fontFamily, pixelSize, style);
        float scaledWidth = texture.Width * scale;
        float scaledHeight = texture.Height * scale;

        GL.UseProgram(_program);
        GL.Uniform2(_uViewport, (float)Math.Max(1, viewportWidth), (float)Math.Max(1, viewportHeight));
        // Switches the shader to coverage mode: the texture's alpha times the color's alpha, with
        // RGB from color.
        GL.Uniform1(_uUseTexture, 1);
        GL.Uniform1(_uTexture, 0);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, texture.TextureId);
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        float[] quad = TexturedQuadVertices(x, y, scaledWidth, scaledHeight, color);
        GL.BufferData(BufferTarget.ArrayBuffer, quad.Length * sizeof(float), quad, BufferUsageHint.DynamicDraw);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
        // Unbinds the texture again, so later GL calls don't see it bound.
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// Queues one bar per spectrum value, rising from the bottom edge. It does not flush: the bars
    /// appear at the next FlushSolid, DrawText or DrawAnimatedBackground. With 64 values at width
    /// 1280, each bar gets a 20 px slot and is drawn 19 px wide.
    /// </summary>
    public void DrawSpectrum(float[] spectrum, int width, int height, float topFraction = 0.36f, float visualGain = 1f, float brightness = 1f)
    {
        if (spectrum.Length == 0)
        {
            return;
        }

        float maxHeight = height * Math.Clamp(topFraction, 0.1f, 0.9f);
        // Bars are at least 2 px apart, so with more values than width/2 the row runs past the
        // right edge.
        float barWidth = Math.Max(2f, width / (float)spectrum.Length);
        visualGain = Math.Clamp(visualGain, 0.25f, 2f);
        brightness = Math.Clamp(brightness, 0.35f, 1.6f);
        for (int i = 0; i < spectrum.Length; i++)
        {
            float value = Math.Clamp(spectrum[i] * visualGain, 0f, 1f);
            // Values are scaled by gain and held to 0..1. Bars never drop below 2 px, so silence
            // still shows a thin baseline.
            float h = Math.Max(2f, value * maxHeight);
            // A single value would divide by zero here, so it takes the first color.
            float norm = spectrum.Length == 1 ? 0f : i / (float)(spectrum.Length - 1);
            // The colors go from cyan-like at alpha 105 on the left to pink at alpha 135 on the
            // right, then brightness scales their RGB.
            Color color = ScaleColor(Lerp(Color.FromArgb(105, 79, 231, 255), Color.FromArgb(135, 255, 79, 163), norm), brightness);
            AddSolidRect(i * barWidth, height - h, Math.Max(1f, barWidth - 1f), h, color);
        }
    }

    /// <summary>
    /// Deletes every cached texture and empties the cache, so the next text draw rasterizes again.
    /// This needs the GL context current.
    /// </summary>
    public void ClearTextCache()
    {
        foreach (var texture in _textCache.Values)
        {
            if (texture.TextureId != 0)
            {
                GL.DeleteTexture(texture.TextureId);
            }
        }
        _textCache.Clear();
    }

    /// <summary>
    /// Returns the cached texture or builds one: GDI+ measures the string, draws it white on a
    /// transparent bitmap with 3 px padding, and the bitmap is uploaded as an RGBA texture.
    /// </summary>
    private TextTexture GetTextTexture(string text, string fontFamily, float pixelSize, FontStyle style)
    {
        // The fields are joined with the unit-separator control character, so ordinary font names
        // and text can't run into each other. The size is formatted to at most two decimals, so 24
        // and 24.001 share one texture.
        string key = $"{fontFamily}\u001f{pixelSize:0.##}\u001f{(int)style}\u001f{text}";
        if (_textCache.TryGetValue(key, out TextTexture? cached))
        {
            return cached;
        }

        using Font font = CreateFont(fontFamily, Math.Max(8f, pixelSize), style);
        // Measures on a 1x1 bitmap before the real bitmap's size is known. It uses the same hint
        // and typographic format as the drawing below, so the two agree.
        Size size;
        using (var measure = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
        using (Graphics g = Graphics.FromImage(measure))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            SizeF measured = g.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic);
            // Adds 6 px, 3 on each side to match the (3,3) draw origin below. That way glyph
            // overhangs are not clipped. The size never drops below 2x2.
            size = new Size(Math.Max(2, (int)Math.Ceiling(measured.Width) + 6), Math.Max(2, (int)Math.Ceiling(measured.Height) + 6));
        }

        using var bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(Color.White))
        {
            // Starting fully transparent leaves alpha at 0 outside the glyphs, and the shader uses
            // that alpha as coverage.
            g.Clear(Color.Transparent);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.DrawString(text, font, brush, new PointF(3, 3), StringFormat.GenericTypographic);
        }

        int texId = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, texId);
        // Linear filtering smooths text drawn at scales other than 1. Clamping keeps the quad's
        // edges from sampling the opposite side of the texture.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        // Locks in the same premultiplied 32-bit format the bitmap was made with, so no conversion
        // happens. In memory each pixel is B, G, R, A, which is why the upload says Bgra.
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // Rows of 32-bit pixels are always a multiple of 4 bytes, so an alignment of 4 matches
            // GDI+'s row layout.
            GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            GL.TexImage2D(
                TextureTarget.Texture2D,
                0,
                PixelInternalFormat.Rgba,
                bitmap.Width,
                bitmap.Height,
                0,
                OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                PixelType.UnsignedByte,
                data.Scan0);
        }
        finally
        {
            // Unlocks in finally, so the bitmap is released even if the upload throws.
            bitmap.UnlockBits(data);
        }

        GL.BindTexture(TextureTarget.Texture2D, 0);
        var created = new TextTexture(texId, bitmap.Width, bitmap.Height);
        // Stored only after the upload succeeded, so a failed build never leaves a half-made entry
        // in the cache.
        _textCache[key] = created;
        return created;
    }

    /// <summary>
    /// Creates a font sized in pixels. If the font constructor throws for the given family, it
    /// falls back to the generic sans-serif family.
    /// </summary>
    private static Font CreateFont(string family, float size, FontStyle style)
    {
        try
        {
            return new Font(family, size, style, GraphicsUnit.Pixel);
        }
        catch
        {
            return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Solid geometry has u and v at 0, because the shader ignores them when texturing is off.
    /// </summary>
    private void AddTriangle(float x1, float y1, float x2, float y2, float x3, float y3, Color color)
    {
        AddVertex(x1, y1, 0, 0, color);
        AddVertex(x2, y2, 0, 0, color);
        AddVertex(x3, y3, 0, 0, color);
    }

    /// <summary>
    /// Writes the 8-float layout the constructor's attribute pointers expect, with byte colors
    /// turned into values from 0 to 1.
    /// </summary>
    private void AddVertex(float x, float y, float u, float v, Color color)
    {
        _solidVertices.Add(x);
        _solidVertices.Add(y);
        _solidVertices.Add(u);
        _solidVertices.Add(v);
        _solidVertices.Add(color.R / 255f);
        _solidVertices.Add(color.G / 255f);
        _solidVertices.Add(color.B / 255f);
        _solidVertices.Add(color.A / 255f);
    }

    private static float[] QuadVertices(float x, float y, float width, float height, Color color)
    {
        return new float[]
        {
            x, y, 0, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y, 1, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y + height, 1, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x, y, 0, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y + height, 1, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x, y + height, 0, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
        };
    }

    /// <summary>
    /// UV (0,0) is the top-left corner and (1,1) the bottom-right. The bitmap's first row is
    /// uploaded as texture row 0 and the vertex shader flips y, so text shows upright.
    /// </summary>
    private static float[] TexturedQuadVertices(float x, float y, float width, float height, Color color)
    {
        return new float[]
        {
            x, y, 0, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y, 1, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y + height, 1, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x, y, 0, 0, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x + width, y + height, 1, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
            x, y + height, 0, 1, color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f,
        };
    }

    /// <summary>
    /// Compiles both shaders and links them. If linking fails, everything is deleted and an
    /// exception with GL's log is thrown. On success the shaders are detached and deleted, since
    /// the linked program no longer needs them.
    /// </summary>
    private static int CreateProgram(string vertexSource, string fragmentSource)
    {
        int vs = CompileShader(ShaderType.VertexShader, vertexSource);
        int fs = CompileShader(ShaderType.FragmentShader, fragmentSource);
        int program = GL.CreateProgram();
        GL.AttachShader(program, vs);
        GL.AttachShader(program, fs);
        GL.LinkProgram(program);
        GL.GetProgram(program, GetProgramParameterName.LinkStatus, out int linked);
        if (linked == 0)
        {
            string log = GL.GetProgramInfoLog(program);
            GL.DeleteProgram(program);
            GL.DeleteShader(vs);
            GL.DeleteShader(fs);
            throw new InvalidOperationException("OpenGL-Shader konnte nicht gelinkt werden: " + log);
        }

        GL.DetachShader(program, vs);
        GL.DetachShader(program, fs);
        GL.DeleteShader(vs);
        GL.DeleteShader(fs);
        return program;
    }

    /// <summary>
    /// Compiles one shader stage. On failure it reads GL's log, deletes the shader and throws, so
    /// callers never get an unusable handle.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        int shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
        if (compiled == 0)
        {
            string log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new InvalidOperationException("OpenGL-Shader konnte nicht kompiliert werden: " + log);
        }

        return shader;
    }

    /// <summary>
    /// Blends all four channels with t held between 0 and 1. The byte casts truncate, so halfway
    /// between alphas 105 and 135 gives 120.
    /// </summary>
    private static Color Lerp(Color a, Color b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Deletes the cached textures, the program, the buffer and the vertex array once. This needs
    /// the GL context current. The handles are set to zero afterward, so a repeated Dispose does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ClearTextCache();
        if (_program != 0)
        {
            GL.DeleteProgram(_program);
        }
        if (_vbo != 0)
        {
            GL.DeleteBuffer(_vbo);
        }
        if (_vao != 0)
        {
            GL.DeleteVertexArray(_vao);
        }
        _program = 0;
        _vbo = 0;
        _vao = 0;
    }

    /// <summary>
    /// Width and Height are the bitmap's pixel size, including the 3 px padding on each side.
    /// </summary>
    private sealed record TextTexture(int TextureId, int Width, int Height);
}

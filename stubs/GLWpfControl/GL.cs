/*
 * Stand-in for OpenTK.Graphics.OpenGL4 (OpenTK 4 is not served by the package registry). The
 * members are those that src/Rendering calls; they draw nothing. Gen and Create calls hand out new
 * handles, status queries report success and info logs are empty, so the renderer's setup, draw
 * and clean-up paths run without a GPU.
 */
namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// Imitates the OpenGL4 binding's enums and static GL class. Apart from one handle counter, no
/// state is kept, and every call that returns something gives a fixed answer.
/// </summary>
public enum BufferTarget { ArrayBuffer = 0x8892 }
public enum BufferUsageHint { DynamicDraw = 0x88E8 }
public enum VertexAttribPointerType { Float = 0x1406 }
public enum EnableCap { Blend = 0x0BE2, DepthTest = 0x0B71 }
public enum BlendingFactor { SrcAlpha = 0x0302, OneMinusSrcAlpha = 0x0303 }
public enum ClearBufferMask { ColorBufferBit = 0x4000 }
public enum PrimitiveType { Triangles = 0x0004 }
public enum TextureUnit { Texture0 = 0x84C0 }
public enum TextureTarget { Texture2D = 0x0DE1 }
public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
public enum TextureMinFilter { Linear = 0x2601 }
public enum TextureMagFilter { Linear = 0x2601 }
public enum TextureWrapMode { ClampToEdge = 0x812F }
public enum PixelStoreParameter { UnpackAlignment = 0x0CF5 }
public enum PixelInternalFormat { Rgba = 0x1908 }
public enum PixelFormat { Bgra = 0x80E1 }
public enum PixelType { UnsignedByte = 0x1401 }
public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
public enum ShaderParameter { CompileStatus = 0x8B81 }
public enum GetProgramParameterName { LinkStatus = 0x8B82 }
public enum StringName { Version = 0x1F02 }

public static class GL
{
    private static int _nextHandle;

    private static int NewHandle() => Interlocked.Increment(ref _nextHandle);

    public static int GenVertexArray() => NewHandle();
    public static int GenBuffer() => NewHandle();
    public static int GenTexture() => NewHandle();
    public static int CreateProgram() => NewHandle();
    public static int CreateShader(ShaderType type) => NewHandle();

    public static void GetProgram(int program, GetProgramParameterName name, out int value) => value = 1;
    public static void GetShader(int shader, ShaderParameter name, out int value) => value = 1;
    public static string GetProgramInfoLog(int program) => string.Empty;
    public static string GetShaderInfoLog(int shader) => string.Empty;
    /// <summary>
    /// Returns the same fixed text for any name, where the real call reports the version string of
    /// the current context.
    /// </summary>
    public static string GetString(StringName name) => "3.3 stand-in";
    /// <summary>
    /// Gives 0 for every name, even one the program does not declare, where the real call returns
    /// -1 for a uniform the linked program does not have.
    /// </summary>
    public static int GetUniformLocation(int program, string name) => 0;

    public static void BindVertexArray(int array) { }
    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void EnableVertexAttribArray(int index) { }
    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
    public static void Enable(EnableCap cap) { }
    public static void Disable(EnableCap cap) { }
    public static void BlendFunc(BlendingFactor source, BlendingFactor destination) { }
    public static void Viewport(int x, int y, int width, int height) { }
    public static void ClearColor(float red, float green, float blue, float alpha) { }
    public static void Clear(ClearBufferMask mask) { }
    public static void UseProgram(int program) { }
    public static void Uniform1(int location, int value) { }
    public static void Uniform2(int location, float x, float y) { }
    public static void ActiveTexture(TextureUnit unit) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) { }
    public static void PixelStore(PixelStoreParameter name, int value) { }
    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) { }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }
    public static void AttachShader(int program, int shader) { }
    public static void DetachShader(int program, int shader) { }
    public static void LinkProgram(int program) { }
    public static void ShaderSource(int shader, string source) { }
    public static void CompileShader(int shader) { }
    public static void DeleteTexture(int texture) { }
    public static void DeleteBuffer(int buffer) { }
    public static void DeleteVertexArray(int array) { }
    public static void DeleteProgram(int program) { }
    public static void DeleteShader(int shader) { }
}

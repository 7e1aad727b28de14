/*
 * Wraps another GPU backend and passes every call through to it, while collecting scene triangles
 * and full-screen clears into a batch whenever `Active` holds. A batch ends at each VRAM transfer,
 * line, rect, scene start, present, HUD triangle, band change or host render. At that point
 * `Flush` renders it into an offscreen mask, whose red channel holds the fog amount, and blends a
 * white veil over the current GL target. `EnsureAttached` installs an instance below the frame
 * recorder on the GPU job thread. `HookPresent` orders the window's render handlers so any batch
 * still pending is flushed before the host draws. GL state is saved before mask rendering and
 * restored afterwards.
 */
using RecompOne.Runtime;
using RecompOne.Runtime.Hle;
using RecompOne.Runtime.Host;
using RecompOne.Runtime.Interp;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace NightmareCreatures;

// Distance veil: scene triangles are redrawn at target resolution into a mask
// holding the fog amount per pixel. Their 4/8/15bpp texels are decoded from VRAM
// so transparent texels stay clear. The mask is then blended over the target as
// a white veil.
public sealed class FogRenderer : IGpuBackend
{
	/// <summary>
	/// `current` is the instance flushed from the render hook; `hooked` stops `HookPresent` from
	/// reordering the window's handlers a second time.
	/// </summary>
	static FogRenderer? current; static bool hooked;
	readonly IGpuBackend inner;
	readonly IGlVram vram;
	HleDrawEnv env;
	/// <summary>
	/// GL object names, zero until `Initialize` or `Resize` creates them; a nonzero `program` means
	/// `Initialize` has already run.
	/// </summary>
	uint maskTex, maskFbo, program, composite, vao, buffer;
	int width, height;
	/// <summary>
	/// Re-entry guard: a `Flush` that starts while another is running returns at once.
	/// </summary>
	bool flushing;
	/// <summary>
	/// Debug capture state: `captures` caps dumps at two, and `nextCapture` spaces them at least
	/// ten seconds apart.
	/// </summary>
	int captures;
	long nextCapture;
	public FogRenderer( IGpuBackend backend, IGlVram source ) { inner = backend; vram = source; }
	public bool Ready => inner.Ready;
	/// <summary>
	/// A null `Mem` yields null, which fails the `is 1` pattern, so fog stays off.
	/// </summary>
	static bool Active => FogHack.Enabled && FogHack.Mode == 2 && (RecompOne.Runtime.Runtime.Mem?.ReadU16( 0x800d7c28 ) is 1);

	/// <summary>
	/// Walks at most five links of the backend chain from `GpuHle.Backend` and acts only on the
	/// first `InterpBackend`. If none is found in five steps, nothing is attached.
	/// </summary>
	public static void EnsureAttached()
	{
		if ( !FogHack.Enabled ) return;
		object? b = GpuHle.Backend;
		// Any valid RecompOne backend chain is acceptable. Let the original
		// frame recorder record playerness, then let fog read that tag.
		for ( int i = 0; i < 5 && b is not null; i++ )
		{
			if ( b is InterpBackend recorder )
			{
				var f = typeof( InterpBackend ).GetField( "_inner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic )!;
				// An existing wrapper is reused as the flush target instead of being wrapped
				// again.
				if ( f.GetValue( recorder ) is FogRenderer inside ) { current = inside; AttachTagger(); return; }
				// The swap runs as a GPU job. If `_inner` is no longer a `GlCore` by then, or its
				// VRAM is missing, the job does nothing.
				GpuJobs.Run( () =>
				{
					if ( f.GetValue( recorder ) is not GlCore gl ) return;
					var vram = typeof( GlCore ).GetField( "_vram", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic )!.GetValue( gl ) as IGlVram;
					if ( vram is null ) return;
					current = new FogRenderer( gl, vram );
					f.SetValue( recorder, current );
					HookPresent(); AttachTagger();
					Console.Error.WriteLine( "[fog] distance veil attached below frame recorder" );
				} );
				return;
			}
			var t = b.GetType();
			// Follows a field named `Inner` of any visibility, then a public property; if neither
			// exists, `b` becomes null and the walk ends.
			b = t.GetField( "Inner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic )?.GetValue( b ) ?? t.GetProperty( "Inner" )?.GetValue( b );
		}
	}
	/// <summary>
	/// Inserts the player tagger once, either as the `Inner` of a chain-aware top backend or as a
	/// wrapper around the top backend itself.
	/// </summary>
	static void AttachTagger()
	{
		if ( GpuHle.Backend is IFogBackendChain c )
		{
			if ( c.Inner is not FogPlayerTagger ) c.Inner = new FogPlayerTagger( c.Inner );
		}
		else if ( GpuHle.Backend is not FogPlayerTagger ) GpuHle.Backend = new FogPlayerTagger( GpuHle.Backend );
	}
	static void HookPresent()
	{
		if ( hooked ) return;
		var host = typeof( HostWindow );
		var window = host.GetField( "_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static )?.GetValue( null ) as IWindow;
		var render = host.GetMethod( "OnRender", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static )!;
		if ( window is null || render is null ) throw new InvalidOperationException( "Fog: host render callback unavailable" );
		// A delegate to the same static method compares equal to the host's subscription, so `-=`
		// removes it. Re-adding it after `BeforeRender` puts it later in the invocation order.
		var component = render.CreateDelegate<Action<double>>();
		// Move the host's render callback behind ours so pending fog is flushed
		// before the host renders the frame.
		window.Render -= component;
		window.Render += BeforeRender;
		window.Render += component;
		hooked = true;
	}
	static void BeforeRender( double dt ) => current?.Flush();

	public void SetDrawEnv( in HleDrawEnv value )
	{
		// A change of 256-row band (for example `ClipY0` 0 to 256) ends the batch, because
		// `RenderMask` checks only the last surface's band against the target origin.
		if ( surfaces.Count > 0 && value.ClipY0 / 256 != env.ClipY0 / 256 ) Flush();
		env = value;
		inner.SetDrawEnv( in value );
	}
	public void DrawTri( in HleVertex a, in HleVertex b, in HleVertex c, in PrimFlags f )
	{
		// Depthless and HUD triangles flush first, so the veil lands on the scene beneath them and
		// they are drawn over it unfogged.
		if ( a.Depth < 0 || b.Depth < 0 || c.Depth < 0 ||
			FogHack.IsHudTransform( a.Transform ) || FogHack.IsHudTransform( b.Transform ) || FogHack.IsHudTransform( c.Transform ) )
		{
			if ( surfaces.Count > 0 ) Flush();
			inner.DrawTri( a, b, c, f );
			return;
		}
		inner.DrawTri( a, b, c, f );
		// Scene triangles are drawn normally and only recorded; their fog is added at the next
		// flush.
		if ( Active ) surfaces.Add( new( a, b, c, f, env ) );
	}
	public void DrawRect( in HleRect r, in PrimFlags f ) { if ( surfaces.Count > 0 ) Flush(); inner.DrawRect( r, f ); }
	public void DrawLine( in HleVertex a, in HleVertex b, in PrimFlags f ) { Flush(); inner.DrawLine( a, b, f ); }
	public void FillRect( int x, int y, int w, int h, ushort color )
	{
		// Example: `FillRect(0, 256, 320, 240)` records a background covering x 0..319 and y
		// 256..495, after earlier surfaces have been flushed.
		Flush(); inner.FillRect( x, y, w, h, color );
		// A full-screen clear is recorded as the background behind the scene.
		if ( Active && x == 0 && (y == 0 || y == 256) && w >= 300 && h >= 220 )
			surfaces.Add( new( default, default, default, default, new() { ClipX0 = 0, ClipY0 = y, ClipX1 = 319, ClipY1 = y + 239 }, true ) );
	}
	/// <summary>
	/// Margin fills pass straight through and leave the pending batch intact.
	/// </summary>
	public void FillDisplayMargins( int x, int y, int w, int h, ushort color ) => inner.FillDisplayMargins( x, y, w, h, color );
	public void CopyVram( int sx, int sy, int dx, int dy, int w, int h ) { Flush(); inner.CopyVram( sx, sy, dx, dy, w, h ); }
	public void WriteVram( int x, int y, int w, int h, ReadOnlySpan<ushort> px ) { Flush(); inner.WriteVram( x, y, w, h, px ); }
	public void ReadVram( int x, int y, int w, int h, Span<ushort> px ) { Flush(); inner.ReadVram( x, y, w, h, px ); }
	public int RegisterImage( ReadOnlySpan<byte> rgba, int w, int h ) => inner.RegisterImage( rgba, w, h );
	public void BeginScene() { Flush(); inner.BeginScene(); }
	public void Present( in HleDispEnv disp ) { Flush(); inner.Present( disp ); }

	public void Flush()
	{
		if ( flushing ) return;
		flushing = true;
		try
		{
			// The inner backend flushes first, so the target holds the finished scene before the
			// veil is blended over it.
			inner.Flush();
			if ( surfaces.Count > 0 && Active && GpuGlAccess.Available ) RenderMask();
		}
		finally { surfaces.Clear(); flushing = false; }
	}
	/// <summary>
	/// Prefers `v.Depth`, then GTE Z, with values of 1 or less treated as missing. Example: `Depth`
	/// 0.5, `Z` 800, divisor 2 gives 400. A result of 0 means no depth.
	/// </summary>
	public static float Depth( in HleVertex v )
	{
		float raw = v.Depth > 1 && float.IsFinite( v.Depth ) ? v.Depth
			: v.HasGteZ && v.Z > 1 && float.IsFinite( v.Z ) ? v.Z : 0;
		return raw / FogHack.DistanceDivisor( v.Transform );
	}

	unsafe void RenderMask()
	{
		var gl = GpuGlAccess.Gl;
		int scale = GpuGlAccess.Scale;
		// Only a scene-sized target whose origin matches the last surface's draw
		// area gets fog.
		if ( GpuGlAccess.TargetWidth > 640 * scale || GpuGlAccess.TargetHeight > 256 * scale ||
			GpuGlAccess.TargetOriginY != (surfaces[^1].Env.ClipY0 / 256) * 256 ) return;
		// Saved here and restored in `finally`. The framebuffer restored is always the target.
		int prog = gl.GetInteger( GLEnum.CurrentProgram ), vao = gl.GetInteger( GLEnum.VertexArrayBinding );
		int target = (int)GpuGlAccess.TargetFbo;
		bool blend = gl.IsEnabled( EnableCap.Blend ), depth = gl.IsEnabled( EnableCap.DepthTest );
		bool scissor = gl.IsEnabled( EnableCap.ScissorTest );
		Span<int> viewport = stackalloc int[4], oldScissor = stackalloc int[4];
		gl.GetInteger( GLEnum.Viewport, viewport );
		gl.GetInteger( GLEnum.ScissorBox, oldScissor );
		int dump = 0;
		try
		{
			// Optional debug dump, enabled by an environment variable, of the target before and
			// after fog plus the batch as JSON.
			if ( Environment.GetEnvironmentVariable( "NC_FOG_CAPTURE" ) == "1" &&
				Environment.TickCount64 >= nextCapture && surfaces.Count > 200 &&
				surfaces.Any( s => s.A.IgnoreDepth ) && captures < 2 )
			{
				nextCapture = Environment.TickCount64 + 10000;
				captures++;
				dump = captures;
				Dump( gl, target, $"/tmp/nc-fog-before-{dump}.ppm" );
				File.WriteAllText( $"/tmp/nc-fog-surfaces-{captures}.json", System.Text.Json.JsonSerializer.Serialize(
					surfaces.Select( s => new { s.A, s.B, s.C, s.Flags, s.Env, s.Background } ),
					new System.Text.Json.JsonSerializerOptions { IncludeFields = true } ) );
				Console.Error.WriteLine( $"[fog] captured {surfaces.Count} surfaces {captures}" );
			}
			Initialize( gl );
			Resize( gl, GpuGlAccess.TargetWidth, GpuGlAccess.TargetHeight );
			// The mask matches the active target in size and coordinate frame.
			gl.BindFramebuffer( FramebufferTarget.Framebuffer, maskFbo );
			gl.Viewport( 0, 0, (uint)width, (uint)height );
			gl.Disable( EnableCap.ScissorTest ); gl.Disable( EnableCap.DepthTest ); gl.Disable( EnableCap.Blend );
			// Cleared to zero so that pixels no surface covers get no veil.
			gl.ColorMask( true, true, true, true ); gl.ClearColor( 0, 0, 0, 0 ); gl.Clear( ClearBufferMask.ColorBufferBit );
			gl.UseProgram( program ); gl.BindVertexArray( this.vao ); gl.BindBuffer( BufferTargetARB.ArrayBuffer, buffer );
			gl.ActiveTexture( TextureUnit.Texture0 ); gl.BindTexture( TextureTarget.Texture2D, vram.Texture );
			// `size` and `origin` describe the target in unscaled VRAM units, including the left
			// margin; the vertex shader maps positions through them.
			Set( gl, program, "source", 0 ); Set( gl, program, "scale", scale );
			gl.Uniform2( gl.GetUniformLocation( program, "size" ), width / (float)scale, height / (float)scale );
			gl.Uniform2( gl.GetUniformLocation( program, "origin" ), GpuGlAccess.TargetOriginX - GpuGlAccess.TargetMargin, GpuGlAccess.TargetOriginY );
			// Strength is a percentage: 100 becomes 1.0 in `fog.z`.
			gl.Uniform3( gl.GetUniformLocation( program, "fog" ), FogHack.Start, FogHack.FadeDistance, FogHack.Strength / 100f );
			vertices.Clear();
			foreach ( var s in surfaces )
			{
				var A = s.A; var B = s.B; var C = s.C; var F = s.Flags;
				// A background becomes two triangles over the whole target,
				// top-left/top-right/bottom-left and top-right/bottom-right/bottom-left. As `sky`,
				// they get distance Start+2×FadeDistance, which clamps to full strength.
				if ( s.Background )
				{
					A = default; A.X = GpuGlAccess.TargetOriginX - GpuGlAccess.TargetMargin; A.Y = GpuGlAccess.TargetOriginY;
					B = A; B.X += width / (float)scale; C = A; C.Y += height / (float)scale;
					AddSurface( A, B, C, F, s.Env, true );
					var D = B; D.Y = C.Y; AddSurface( B, D, C, F, s.Env, true );
				}
				else AddSurface( A, B, C, F, s.Env, F.UseImage );
			}
			// The list's backing storage is uploaded directly as one stream buffer.
			var data = System.Runtime.InteropServices.CollectionsMarshal.AsSpan( vertices );
			fixed ( Vertex* q = data ) gl.BufferData( BufferTargetARB.ArrayBuffer, (nuint)(data.Length * sizeof( Vertex )), q, BufferUsageARB.StreamDraw );
			gl.Enable( EnableCap.Blend ); gl.Disable( EnableCap.ScissorTest );
			// Surfaces overwrite earlier ones by their alpha: a half-alpha amount of 0.8 over 0.2
			// gives 0.5, while the mask's alpha is simply replaced.
			gl.BlendEquation( BlendEquationModeEXT.FuncAdd ); gl.BlendFuncSeparate( BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.Zero );
			gl.DrawArrays( PrimitiveType.Triangles, 0, (uint)data.Length );
			// Back on the target, source-over a white veil weighted by the
			// coverage mask, leaving destination alpha untouched.
			gl.BindFramebuffer( FramebufferTarget.Framebuffer, (uint)target );
			gl.Viewport( 0, 0, (uint)width, (uint)height );
			gl.Disable( EnableCap.ScissorTest ); gl.Enable( EnableCap.Blend );
			gl.BlendEquation( BlendEquationModeEXT.FuncAdd );
			// Veil colour is `dst·(1−a)+a`; for example mask 0.4 over red 0.5 gives 0.7. The alpha
			// factors and colour mask keep destination alpha unchanged.
			gl.BlendFuncSeparate( BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.One );
			gl.ColorMask( true, true, true, false );
			gl.UseProgram( composite ); gl.ActiveTexture( TextureUnit.Texture0 ); gl.BindTexture( TextureTarget.Texture2D, maskTex );
			// One oversized triangle covers the whole target.
			Set( gl, composite, "mask", 0 ); gl.DrawArrays( PrimitiveType.Triangles, 0, 3 );
			gl.ColorMask( true, true, true, true );
			if ( dump > 0 ) Dump( gl, target, $"/tmp/nc-fog-after-{dump}.ppm" );
		}
		finally
		{
			gl.BindFramebuffer( FramebufferTarget.Framebuffer, (uint)target );
			gl.Viewport( viewport[0], viewport[1], (uint)viewport[2], (uint)viewport[3] );
			// Negative scissor sizes are clamped to zero before the unsigned cast.
			gl.Scissor( oldScissor[0], oldScissor[1], (uint)Math.Max( 0, oldScissor[2] ), (uint)Math.Max( 0, oldScissor[3] ) );
			if ( scissor ) gl.Enable( EnableCap.ScissorTest ); else gl.Disable( EnableCap.ScissorTest );
			if ( depth ) gl.Enable( EnableCap.DepthTest ); else gl.Disable( EnableCap.DepthTest );
			if ( blend ) gl.Enable( EnableCap.Blend ); else gl.Disable( EnableCap.Blend );
			gl.UseProgram( (uint)prog ); gl.BindVertexArray( (uint)vao );
		}
	}
	/// <summary>
	/// Writes a binary PPM of the framebuffer, dropping alpha, in the row order `ReadPixels`
	/// returns.
	/// </summary>
	static unsafe void Dump( GL gl, int fbo, string path )
	{
		gl.BindFramebuffer( FramebufferTarget.Framebuffer, (uint)fbo );
		int w = GpuGlAccess.TargetWidth, h = GpuGlAccess.TargetHeight;
		var px = new byte[w * h * 4];
		fixed ( byte* p = px ) gl.ReadPixels( 0, 0, (uint)w, (uint)h, PixelFormat.Rgba, PixelType.UnsignedByte, p );
		using var f = File.Create( path );
		f.Write( System.Text.Encoding.ASCII.GetBytes( $"P6\n{w} {h}\n255\n" ) );
		for ( int i = 0; i < px.Length; i += 4 ) f.Write( px.AsSpan( i, 3 ) );
	}
	/// <summary>
	/// The batch recorded since the last flush, and a reused vertex list rebuilt on each mask pass.
	/// </summary>
	readonly List<Surface> surfaces = new();
	readonly List<Vertex> vertices = new();
	readonly record struct Surface( HleVertex A, HleVertex B, HleVertex C, PrimFlags Flags, HleDrawEnv Env, bool Background = false );
	static void Set( GL gl, uint p, string n, int v ) => gl.Uniform1( gl.GetUniformLocation( p, n ), v );
	/// <summary>
	/// Attribute 0 holds X,Y; attributes 1–4 each take four floats at byte offsets 8, 24, 40 and 56
	/// in a 72-byte `Vertex`, matching its field order.
	/// </summary>
	unsafe void Initialize( GL gl )
	{
		if ( program != 0 ) return;
		program = Link( gl, VertexSource, MaskSource );
		composite = Link( gl, FullSource, CompositeSource );
		vao = gl.GenVertexArray(); buffer = gl.GenBuffer();
		gl.BindVertexArray( vao ); gl.BindBuffer( BufferTargetARB.ArrayBuffer, buffer );
		gl.EnableVertexAttribArray( 0 ); gl.VertexAttribPointer( 0, 2, VertexAttribPointerType.Float, false, (uint)sizeof( Vertex ), null );
		for ( uint i = 1; i <= 4; i++ )
		{
			gl.EnableVertexAttribArray( i );
			gl.VertexAttribPointer( i, 4, VertexAttribPointerType.Float, false, (uint)sizeof( Vertex ), (void*)(8 + (i - 1) * 16u) );
		}
	}
	/// <summary>
	/// Recreates the mask texture and framebuffer only when the target size changes, deleting the
	/// old ones first; throws if the framebuffer is incomplete.
	/// </summary>
	unsafe void Resize( GL gl, int w, int h )
	{
		if ( w == width && h == height ) return;
		if ( maskTex != 0 ) { gl.DeleteTexture( maskTex ); gl.DeleteFramebuffer( maskFbo ); }
		width = w; height = h;
		maskTex = gl.GenTexture(); gl.BindTexture( TextureTarget.Texture2D, maskTex );
		gl.TexImage2D( TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)w, (uint)h, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null );
		gl.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest );
		gl.TexParameter( TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest );
		maskFbo = gl.GenFramebuffer(); gl.BindFramebuffer( FramebufferTarget.Framebuffer, maskFbo );
		gl.FramebufferTexture2D( FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, maskTex, 0 );
		if ( gl.CheckFramebufferStatus( FramebufferTarget.Framebuffer ) != GLEnum.FramebufferComplete ) throw new InvalidOperationException( "Fog mask framebuffer incomplete" );
	}
	/// <summary>
	/// Throws with the compiler or linker log on failure; the shader objects are deleted once the
	/// program is linked.
	/// </summary>
	static uint Link( GL gl, string vs, string fs )
	{
		uint Shader( ShaderType type, string src )
		{
			uint s = gl.CreateShader( type ); gl.ShaderSource( s, src ); gl.CompileShader( s );
			if ( gl.GetShader( s, ShaderParameterName.CompileStatus ) == 0 ) throw new Exception( gl.GetShaderInfoLog( s ) );
			return s;
		}
		uint a = Shader( ShaderType.VertexShader, vs ), b = Shader( ShaderType.FragmentShader, fs ), p = gl.CreateProgram();
		gl.AttachShader( p, a ); gl.AttachShader( p, b ); gl.LinkProgram( p );
		if ( gl.GetProgram( p, ProgramPropertyARB.LinkStatus ) == 0 ) throw new Exception( gl.GetProgramInfoLog( p ) );
		gl.DeleteShader( a ); gl.DeleteShader( b ); return p;
	}
	/// <summary>
	/// Clip coordinates are scaled by `w`, so the perspective divide leaves positions unchanged
	/// while `uv` and `distance` interpolate perspective-correct. Material, window and clip values
	/// are flat.
	/// </summary>
	const string VertexSource = """
		#version 330 core
		layout(location=0)in vec2 pos;layout(location=1)in vec4 data;
		layout(location=2)in vec4 mat;layout(location=3)in vec4 win;layout(location=4)in vec4 clip;
		uniform vec2 size,origin;out vec2 uv;out float distance;
		flat out ivec4 material;flat out ivec4 window;flat out vec4 bounds;
		void main(){float w=max(data.z,1.0);gl_Position=vec4(((pos-origin)/size*2.0-1.0)*w,0.0,w);uv=data.xy;distance=data.w;material=ivec4(mat);window=ivec4(win);bounds=clip;}
		""";
	/// <summary>
	/// Discards fragments outside the clip box. Texture page: x base `(page&amp;15)·64`, y base 256
	/// when bit 4 is set, depth from bits 7–8 (0 is 4bpp, 1 is 8bpp, otherwise direct). Example:
	/// 0x85 gives x 320, 8bpp. A texel of 0 is discarded; untextured pixels count as 32768.
	/// </summary>
	const string MaskSource = """
		#version 330 core
		in vec2 uv;in float distance;out vec4 color;
		flat in ivec4 material;flat in ivec4 window;flat in vec4 bounds;
		uniform sampler2D source;uniform int scale;uniform vec3 fog;uniform vec2 origin;
		int fetch16(ivec2 p){vec4 c=texelFetch(source,((p&ivec2(1023,511))*scale),0);ivec4 v=ivec4(floor(c*vec4(31,31,31,1)+0.5));return v.r|(v.g<<5)|(v.b<<10)|(int(ceil(c.a))<<15);}
		void main(){vec2 xy=gl_FragCoord.xy/float(scale)+origin;if(any(lessThan(xy,bounds.xy))||any(greaterThanEqual(xy,bounds.zw)))discard;
		int page=material.x,clut=material.y,textured=material.z,semi=material.w;
		int pixel=32768;if(textured!=0){int rawU=dFdx(uv.x)<0.0?int(ceil(uv.x-0.0001)):int(floor(uv.x+0.0001));int rawV=dFdy(uv.y)<0.0?int(ceil(uv.y-0.0001)):int(floor(uv.y+0.0001));ivec2 t=((ivec2(rawU,rawV)&window.xy)|window.zw)&ivec2(255);ivec2 base=ivec2((page&15)*64,((page>>4)&1)*256);int depth=(page>>7)&3;
		if(depth==0){int s=fetch16(base+ivec2(t.x>>2,t.y));int idx=(s>>((t.x&3)*4))&15;pixel=fetch16(ivec2((clut&63)*16+idx,(clut>>6)&511));}
		else if(depth==1){int s=fetch16(base+ivec2(t.x>>1,t.y));int idx=(s>>((t.x&1)*8))&255;pixel=fetch16(ivec2((clut&63)*16+idx,(clut>>6)&511));}
		else pixel=fetch16(base+t);if(pixel==0)discard;}
		float amount=distance>0.0?clamp((distance-fog.x)/fog.y,0.0,1.0)*fog.z:0.0;
		color=vec4(amount,0,0,semi!=0&&(pixel&32768)!=0?0.5:1.0);}
		""";
	/// <summary>
	/// Vertex IDs 0–2 give (0,0), (2,0) and (0,2), a triangle whose UV runs from 0 to 1 across the
	/// visible screen.
	/// </summary>
	const string FullSource = """
		#version 330 core
		out vec2 uv;void main(){vec2 p=vec2((gl_VertexID<<1)&2,gl_VertexID&2);uv=p;gl_Position=vec4(p*2.0-1.0,0,1);}
		""";
	/// <summary>
	/// The mask's red channel becomes the veil's alpha.
	/// </summary>
	const string CompositeSource = """
		#version 330 core
		in vec2 uv;uniform sampler2D mask;out vec4 color;void main(){color=vec4(1,1,1,texture(mask,uv).r);}
		""";
	void AddSurface( HleVertex a, HleVertex b, HleVertex c, PrimFlags f, HleDrawEnv e, bool sky = false )
	{
		float da = Depth( a ), db = Depth( b ), dc = Depth( c );
		// Averages only nonzero depths. Example: depths 300, 0, 600 give 450, which is then given
		// to the zero vertex.
		float avg = (da + db + dc) / Math.Max( 1, (da > 0 ? 1 : 0) + (db > 0 ? 1 : 0) + (dc > 0 ? 1 : 0) );
		// Non-native vertices flagged `IgnoreDepth`, and player transforms, get no fog at all;
		// this takes precedence over `sky`.
		if ( (a.IgnoreDepth && !a.Native) || (b.IgnoreDepth && !b.Native) || (c.IgnoreDepth && !c.Native)
			|| FogHack.IsPlayerTransform( a.Transform ) || FogHack.IsPlayerTransform( b.Transform ) || FogHack.IsPlayerTransform( c.Transform ) )
			da = db = dc = 0;
		else if ( sky ) da = db = dc = FogHack.Start + FogHack.FadeDistance * 2;
		else if ( avg > 0 )
		{
			// Vertices without a depth of their own take the surface average.
			if ( da == 0 ) da = avg; if ( db == 0 ) db = avg; if ( dc == 0 ) dc = avg;
		}
		// Semi-transparency applies only to surfaces with some depth; depthless ones write full
		// alpha.
		bool transparent = f.SemiTrans && avg > 0;
		vertices.Add( new( a, da, f, e, transparent ) ); vertices.Add( new( b, db, f, e, transparent ) ); vertices.Add( new( c, dc, f, e, transparent ) );
	}
	/// <summary>
	/// Field order and count (18 floats) must match the attribute pointers set in `Initialize`.
	/// </summary>
	struct Vertex
	{
		public float X, Y, U, V, W, Depth, Page, Clut, Textured, Semi, AndX, AndY, OrX, OrY, X0, Y0, X1, Y1;
		public Vertex( HleVertex v, float depth, PrimFlags f, HleDrawEnv e, bool semi )
		{
			// `W` is the GTE Z when valid and otherwise 1, which disables perspective correction
			// for that vertex.
			X = v.X; Y = v.Y; U = v.U; V = v.V; W = v.HasGteZ && v.Z > 1 && float.IsFinite( v.Z ) ? v.Z : 1; Depth = depth;
			Page = f.TPage; Clut = f.Clut; Textured = f.Textured && !f.UseImage ? 1 : 0;
			Semi = semi ? 1 : 0;
			// Window values are in 8-texel units: `TwMaskX` 1 gives `AndX` 247, and `TwOffX` 1
			// then gives `OrX` 8.
			AndX = ~(e.TwMaskX * 8) & 0xff; AndY = ~(e.TwMaskY * 8) & 0xff;
			OrX = ((e.TwOffX & e.TwMaskX) * 8); OrY = ((e.TwOffY & e.TwMaskY) * 8);
			// Upper bounds are exclusive in the shader, hence +1.
			X0 = e.ClipX0; Y0 = e.ClipY0; X1 = e.ClipX1 + 1; Y1 = e.ClipY1 + 1;
			// A full-width clip area is widened to the whole target, margins included.
			if ( e.ClipX0 <= GpuGlAccess.TargetOriginX && e.ClipX1 - e.ClipX0 + 1 >= 320 )
			{
				// Example: with origin 0 and margin M, a 0..319 clip spans from −M to −M plus the
				// target width in unscaled units.
				X0 = GpuGlAccess.TargetOriginX - GpuGlAccess.TargetMargin;
				X1 = X0 + GpuGlAccess.TargetWidth / (float)GpuGlAccess.Scale;
			}
		}
	}
}

// Part of the Android stand-in (stubs/Android): android.opengl (GLSurfaceView, GLES20 without drawing) and javax.microedition.khronos.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.StandIn;
using Android.Views;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

namespace Android.Opengl
{
	public enum Rendermode { WhenDirty = 0, Continuously = 1 }

	/// <summary>
	/// Runs a GL thread as Android's does: once the view has been laid out with a size, the UI
	/// thread calls SurfaceCreated and SurfaceChanged; the GL thread then chooses the config,
	/// calls the renderer's OnSurfaceCreated, OnSurfaceChanged(w, h) and OnDrawFrame, continuously
	/// (at most one frame per 16 ms) or once per RequestRender, and runs queued events in between.
	/// The thread ends when the view is disposed or no longer on the screen.
	/// </summary>
	public class GLSurfaceView : SurfaceView
	{
		public interface IRenderer
		{
			void OnDrawFrame(IGL10 gl);
			void OnSurfaceChanged(IGL10 gl, int width, int height);
			void OnSurfaceCreated(IGL10 gl, EGLConfig config);
		}

		public interface IEGLConfigChooser
		{
			EGLConfig ChooseConfig(IEGL10 egl, EGLDisplay display);
		}

		sealed class Holder : ISurfaceHolder
		{
		}

		/// <summary>
		/// The GL thread sleeps out the rest of a fixed 16 ms frame in this stub, unlike Android,
		/// where eglSwapBuffers paces continuous rendering to the display.
		/// </summary>
		const int FrameMillis = 16;

		internal IRenderer Renderer;
		internal IEGLConfigChooser ConfigChooser;
		internal int ClientVersion;

		readonly object gate = new object();
		readonly List<Action> events = new List<Action>();
		readonly ISurfaceHolder holder = new Holder();
		Thread glThread;
		Rendermode renderMode = Rendermode.Continuously;
		bool hasSurface, exit, sizeChanged, renderRequested = true;
		int surfaceWidth, surfaceHeight;

		public GLSurfaceView(Context context) : base(context)
		{
		}

		public GLSurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public Rendermode RenderMode
		{
			get { lock (gate) return renderMode; }
			set { lock (gate) { renderMode = value; Monitor.PulseAll(gate); } }
		}

		/// <summary>
		/// This stub only stores the version and accepts calls after SetRenderer, unlike Android,
		/// which throws once a renderer has been set.
		/// </summary>
		public void SetEGLContextClientVersion(int version) { ClientVersion = version; }
		/// <summary>
		/// As with the client version, this stub stores the chooser at any time, unlike Android,
		/// which throws after SetRenderer.
		/// </summary>
		public void SetEGLConfigChooser(IEGLConfigChooser configChooser) { ConfigChooser = configChooser; }

		public void SetRenderer(IRenderer renderer)
		{
			if (Renderer != null) throw new InvalidOperationException("setRenderer has already been called for this instance.");
			Renderer = renderer;
		}

		public void RequestRender()
		{
			lock (gate)
			{
				renderRequested = true;
				Monitor.PulseAll(gate);
			}
		}

		/// <summary>Runs the action on the GL thread.</summary>
		public void QueueEvent(Action r)
		{
			lock (gate)
			{
				events.Add(r);
				Monitor.PulseAll(gate);
			}
		}

		public virtual void SurfaceCreated(ISurfaceHolder holder)
		{
			lock (gate)
			{
				hasSurface = true;
				if (glThread == null && Renderer != null && !exit)
				{
					glThread = new Thread(GuardedRun) { IsBackground = true, Name = "GLThread" };
					glThread.Start();
				}
				Monitor.PulseAll(gate);
			}
		}

		public virtual void SurfaceChanged(ISurfaceHolder holder, Format format, int w, int h)
		{
			lock (gate)
			{
				surfaceWidth = w;
				surfaceHeight = h;
				sizeChanged = true;
				renderRequested = true;
				Monitor.PulseAll(gate);
			}
		}

		public virtual void SurfaceDestroyed(ISurfaceHolder holder)
		{
			// This stub only clears the flag and returns at once, unlike Android's GLSurfaceView,
			// which blocks until the GL thread has let go of the surface.
			lock (gate) hasSurface = false;
		}

		/// <summary>The surface follows the view's size: created with the first size, changed with each new one.</summary>
		protected internal override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			if (w <= 0 || h <= 0) return;
			UiThread.Post(() =>
			{
				if (exit || Width != w || Height != h) return;
				bool created;
				lock (gate) created = hasSurface;
				if (!created) SurfaceCreated(holder);
				SurfaceChanged(holder, Format.Rgba8888, w, h);
			});
		}

		protected override void Dispose(bool disposing)
		{
			lock (gate)
			{
				exit = true;
				Monitor.PulseAll(gate);
			}
			base.Dispose(disposing);
		}

		void GuardedRun()
		{
			IGL10 gl = new StandInGl();
			bool created = false;
			try
			{
				while (true)
				{
					Action ev = null;
					int w = 0, h = 0;
					bool changed = false;
					lock (gate)
					{
						while (ev == null)
						{
							if (exit) return;
							if (events.Count > 0)
							{
								ev = events[0];
								events.RemoveAt(0);
							}
							else if (hasSurface && surfaceWidth > 0 && surfaceHeight > 0 && (renderRequested || renderMode == Rendermode.Continuously))
								break;
							else
								Monitor.Wait(gate);
						}
						if (ev == null)
						{
							w = surfaceWidth;
							h = surfaceHeight;
							changed = sizeChanged;
							sizeChanged = false;
							renderRequested = false;
						}
					}
					if (ev != null)
					{
						ev();
						continue;
					}
					if (!AndroidHost.IsAttached(this)) return;

					long start = Environment.TickCount64;
					if (!created)
					{
						var egl = new StandInEgl();
						EGLConfig config = ConfigChooser != null ? ConfigChooser.ChooseConfig(egl, StandInEgl.TheDisplay) : StandInEgl.TheConfig;
						if (config == null) throw new InvalidOperationException("eglCreateContext failed: no config chosen");
						Renderer.OnSurfaceCreated(gl, config);
						created = true;
					}
					if (changed) Renderer.OnSurfaceChanged(gl, w, h);
					Renderer.OnDrawFrame(gl);
					long left = FrameMillis - (Environment.TickCount64 - start);
					if (left > 0) Thread.Sleep((int)left);
				}
			}
			catch (Exception e)
			{
				// An exception in the renderer is stored and printed here and the GL thread just
				// ends, unlike Android, where an uncaught exception on the GL thread ends the
				// process.
				UiThread.LastError = e;
				Console.Error.WriteLine("GL thread: " + e);
			}
		}
	}

	/// <summary>Draws nothing: ids are distinct, queries succeed, draw calls are counted.</summary>
	public class GLES20 : Java.Lang.Object
	{
		public const int GlArrayBuffer = 0x8892;
		public const int GlBlend = 0x0BE2;
		public const int GlClampToEdge = 0x812F;
		public const int GlColorBufferBit = 0x4000;
		public const int GlDepthBufferBit = 0x0100;
		public const int GlFloat = 0x1406;
		public const int GlFragmentShader = 0x8B30;
		public const int GlFuncAdd = 0x8006;
		public const int GlGenerateMipmapHint = 0x8192;
		public const int GlLinear = 0x2601;
		public const int GlLinearMipmapLinear = 0x2703;
		public const int GlNicest = 0x1102;
		public const int GlOneMinusSrcAlpha = 0x0303;
		public const int GlSrcAlpha = 0x0302;
		public const int GlStaticDraw = 0x88E4;
		public const int GlTexture0 = 0x84C0;
		public const int GlTexture1 = 0x84C1;
		public const int GlTexture2d = 0x0DE1;
		public const int GlTextureMagFilter = 0x2800;
		public const int GlTextureMinFilter = 0x2801;
		public const int GlTextureWrapS = 0x2802;
		public const int GlTextureWrapT = 0x2803;
		public const int GlTriangles = 0x0004;
		public const int GlVendor = 0x1F00;
		public const int GlVertexShader = 0x8B31;

		static int lastId;
		internal static int DrawCalls;

		static int NextId() { return Interlocked.Increment(ref lastId); }

		public static int GlCreateProgram() { return NextId(); }
		public static int GlCreateShader(int type) { return NextId(); }
		/// <summary>
		/// Every call returns a fresh positive id, even for the same program and name, unlike
		/// OpenGL ES, which returns the same location each time and -1 for a name that is not
		/// found; GlGetUniformLocation below does likewise.
		/// </summary>
		public static int GlGetAttribLocation(int program, string name) { return NextId(); }
		public static int GlGetUniformLocation(int program, string name) { return NextId(); }
		/// <summary>
		/// This stub returns the same fixed text for every name, unlike a real driver, which
		/// reports its own vendor, renderer and version strings.
		/// </summary>
		public static string GlGetString(int name) { return "Stand-in"; }

		public static void GlGenBuffers(int n, int[] buffers, int offset)
		{
			for (int i = 0; i < n; i++) buffers[offset + i] = NextId();
		}

		public static void GlGenTextures(int n, int[] textures, int offset)
		{
			for (int i = 0; i < n; i++) textures[offset + i] = NextId();
		}

		public static void GlDrawArrays(int mode, int first, int count) { Interlocked.Increment(ref DrawCalls); }

		public static void GlActiveTexture(int texture) { }
		public static void GlAttachShader(int program, int shader) { }
		public static void GlBindBuffer(int target, int buffer) { }
		public static void GlBindTexture(int target, int texture) { }
		public static void GlBlendEquation(int mode) { }
		public static void GlBlendFunc(int sfactor, int dfactor) { }
		public static void GlBufferData(int target, int size, Java.Nio.Buffer data, int usage) { }
		public static void GlClear(int mask) { }
		public static void GlClearColor(float red, float green, float blue, float alpha) { }
		public static void GlCompileShader(int shader) { }
		public static void GlDisable(int cap) { }
		public static void GlDisableVertexAttribArray(int index) { }
		public static void GlEnable(int cap) { }
		public static void GlEnableVertexAttribArray(int index) { }
		public static void GlGenerateMipmap(int target) { }
		public static void GlHint(int target, int mode) { }
		public static void GlLinkProgram(int program) { }
		public static void GlShaderSource(int shader, string @string) { }
		public static void GlTexParameteri(int target, int pname, int param) { }
		public static void GlUniform1f(int location, float x) { }
		public static void GlUniform1i(int location, int x) { }
		public static void GlUniform4f(int location, float x, float y, float z, float w) { }
		public static void GlUseProgram(int program) { }
		public static void GlVertexAttribPointer(int indx, int size, int type, bool normalized, int stride, int offset) { }
		public static void GlViewport(int x, int y, int width, int height) { }
	}

	public class GLUtils : Java.Lang.Object
	{
		/// <summary>
		/// This stub does nothing, unlike Android, which uploads the bitmap's pixels into the bound
		/// texture.
		/// </summary>
		public static void TexImage2D(int target, int level, Bitmap bitmap, int border) { }
	}
}

namespace Javax.Microedition.Khronos.Egl
{
	public static class EGL10
	{
		public const int EglBlueSize = 0x3022;
		public const int EglColorBufferType = 0x303F;
		public const int EglDepthSize = 0x3025;
		public const int EglGreenSize = 0x3023;
		public const int EglLevel = 0x3029;
		public const int EglNone = 0x3038;
		public const int EglRedSize = 0x3024;
		public const int EglRenderableType = 0x3040;
		public const int EglRgbBuffer = 0x308E;
		public const int EglSampleBuffers = 0x3032;
		public const int EglSamples = 0x3031;
	}

	public interface IEGL
	{
	}

	public interface IEGL10 : IEGL
	{
		bool EglChooseConfig(EGLDisplay display, int[] attribList, EGLConfig[] configs, int configSize, int[] numConfig);
	}

	public abstract class EGLConfig : Java.Lang.Object
	{
	}

	public abstract class EGLDisplay : Java.Lang.Object
	{
	}

	/// <summary>The one display and config of the stand-in; every requested config is granted.</summary>
	internal sealed class StandInEgl : Java.Lang.Object, IEGL10
	{
		internal sealed class Display : EGLDisplay { }
		internal sealed class Config : EGLConfig { }

		internal static readonly EGLDisplay TheDisplay = new Display();
		internal static readonly EGLConfig TheConfig = new Config();

		public bool EglChooseConfig(EGLDisplay display, int[] attribList, EGLConfig[] configs, int configSize, int[] numConfig)
		{
			if (configs != null && configSize > 0) configs[0] = TheConfig;
			if (numConfig != null) numConfig[0] = 1;
			return true;
		}
	}
}

namespace Javax.Microedition.Khronos.Opengles
{
	public interface IGL
	{
	}

	public interface IGL10 : IGL
	{
	}

	internal sealed class StandInGl : Java.Lang.Object, IGL10
	{
	}
}

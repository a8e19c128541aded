/*
 * Draws a zoomable, pannable pattern of cells with OpenGL ES 2.0 from a GLSurfaceView render
 * thread: stitch, grid, backstitch, node, crop, diagonal and ruler layers, in that order, every
 * frame. Vertex data comes in through the public float arrays, which the three factory objects
 * created here are asked to rebuild. The arrays are read under one-permit semaphores, and each
 * layer is re-uploaded into one shared GL array buffer per draw. OnSurfaceCreated must run first:
 * it compiles shaders, links programs, caches attribute and uniform locations and builds six
 * textures that the draw methods pick by index. OnDrawFrame waits briefly for new data, triggers a
 * rebuild when zoom or pan drift too far, then draws.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Opengl;
using Android.Graphics;
using Javax.Microedition.Khronos.Opengles;
using Java.Nio;
using Java.Util.Concurrent;
using IO = System.IO;
using PointF = System.Drawing.PointF;
using Color = Android.Graphics.Color;
using Matrix = Android.Graphics.Matrix;
using Path = Android.Graphics.Path;

namespace Evtelio
{
    /// <summary>
    /// Implements GLSurfaceView.IRenderer and derives from Java.Lang.Object so Android can call it
    /// through the Java bridge. Its programs, slots, textures and buffer exist only in the GL
    /// context that OnSurfaceCreated ran in, so every GL call here belongs on the render thread
    /// that owns that context.
    /// </summary>
    public class CSRenderer : Java.Lang.Object, GLSurfaceView.IRenderer
    {
        /// <summary>
        /// Stitch vertex arrays, one per program. Shape and solid use 5 floats per vertex (x, y,
        /// metaData, vertexUVs, colorRGB), symbols 6 (x, y, metaData, u, v, colorRGB) and thread 4
        /// (x, y, metaData, colorRGB), as the attribute pointers in DrawStitches read them. They
        /// start empty, so the draw code skips them and the length checks in OnDrawFrame have a
        /// value before any data arrives.
        /// </summary>
        public float[] StitchShapeVertices = new float[0];
        public float[] StitchSolidVertices = new float[0];
        public float[] StitchSymbolVertices = new float[0];
        public float[] StitchThreadVertices = new float[0];
        public int[] StitchVerticesBounds = new int[4];

        /// <summary>
        /// Backstitch vertices, 3 floats each (x, y, colorRGB), drawn by DrawBackstitch through the
        /// line program.
        /// </summary>
        public float[] BackstitchVertices = new float[0];

        /// <summary>
        /// Node arrays use the stitch layouts: shape 5 floats per vertex, symbol 6, thread 4. Of
        /// the three, only NodeShapeVertices takes part in the change detection in OnDrawFrame.
        /// </summary>
        public float[] NodeShapeVertices = new float[0];
        public float[] NodeSymbolVertices = new float[0];
        public float[] NodeThreadVertices = new float[0];

        /// <summary>
        /// When set, OnDrawFrame measures the frame rate and writes its rounded value here on the
        /// UI thread about twice a second; while null, no timing is done at all.
        /// </summary>
        public TextView FrameRateView = null;
        /// <summary>
        /// Surface size in pixels, written by OnSurfaceChanged; pixel-to-clip conversions,
        /// visible-range counts, ruler placement and the uniforms in SetGlobalUniforms all read it,
        /// so it is zero until the first size change.
        /// </summary>
        public SizeF Screen;

        public readonly CSStitchFactory StitchFactory;
        /// <summary>
        /// Created with one permit, so it works as a lock: DrawStitches holds it across the whole
        /// upload and draw of the four stitch arrays. Code that replaces those arrays can take the
        /// same permit so no swap lands in the middle of a draw.
        /// </summary>
        public readonly Semaphore StitchSem;
        /// <summary>
        /// Cast to int and sent as the hatchingDisplay uniform. Any value above zero also makes the
        /// shape and solid fill passes draw when ColorFill is off.
        /// </summary>
        public CSOptions.HatchingDisplayMode StitchHatchingDisplay;

        public readonly CSBackstitchFactory BackstitchFactory;
        /// <summary>
        /// One-permit lock for BackstitchVertices, held by DrawBackstitch while it reads and
        /// uploads them.
        /// </summary>
        public readonly Semaphore BackstitchSem;
        /// <summary>
        /// Sent as hatchingDisplay to the line program; unlike the stitch and node values it never
        /// decides whether anything is drawn.
        /// </summary>
        public CSOptions.HatchingDisplayMode BackstitchHatchingDisplay;

        public readonly CSNodeFactory NodeFactory;
        /// <summary>
        /// One-permit lock for the three node arrays, held by DrawNodes for its whole upload and
        /// draw.
        /// </summary>
        public readonly Semaphore NodeSem;
        /// <summary>
        /// Used by DrawNodes exactly as StitchHatchingDisplay is used by DrawStitches: as the
        /// uniform value and as the gate for the fill pass.
        /// </summary>
        public CSOptions.HatchingDisplayMode NodeHatchingDisplay;

        /// <summary>
        /// Cells per row and per column of the square symbols atlas built by PrepareSymbolsTexture;
        /// it stays 0 until the surface has been created.
        /// </summary>
        public int SymbolTextureSlices {
            get { return symbolsSlices; }
        }
        /// <summary>
        /// Below the zoom threshold the chosen option is ignored and thread mode is forced.
        /// Example: Factor 30 on a DPIFactor 2 screen gives 15, above 10, so Options.StitchDisplay
        /// applies; Factor 16 gives 8 and forces Stitches, which DrawStitches and DrawNodes draw
        /// with the thread program and texture 3.
        /// </summary>
        public CSOptions.StitchDisplayMode StitchDisplay {
            get { return (FactorWithDPI > 10) ? Options.StitchDisplay : CSOptions.StitchDisplayMode.Stitches; }
        }

        private CSView view;
        public CSView View {
            get { return view; }
        }

        /// <summary>
        /// Cell size divided by the density factor, so zoom thresholds such as those in
        /// StitchDisplay and DrawGrid mean the same on screens of different density.
        /// </summary>
        public float FactorWithDPI {
            get { return Factor / view.DPIFactor; }
        }

        /// <summary>
        /// Pixels per pattern cell: in the draw code column c starts at Offset.X + c * Factor, plus
        /// AreaOffset, and row r at Offset.Y + r * Factor.
        /// </summary>
        public float Factor {
            get { return view.Factor; }
        }

        /// <summary>
        /// Position in pixels of the pattern's top-left corner relative to the drawable area; it
        /// goes negative once the pattern is scrolled past the left or top edge.
        /// </summary>
        public PointF Offset {
            get { return view.Offset; }
        }

        /// <summary>
        /// The left ruler strip is RulerWidth wide, so every pattern x coordinate is shifted right
        /// by this amount while rulers show, and by 0 otherwise.
        /// </summary>
        public float AreaOffset {
            get { return view.Options.ShowRulers ? view.RulerWidth : 0; }
        }

        /// <summary>
        /// Width and height left for the pattern once the rulers take a strip on the left and one
        /// along the bottom; DrawRulers paints exactly those two strips.
        /// </summary>
        public float AreaWidth {
            get { return view.Options.ShowRulers ? Screen.Width - view.RulerWidth : Screen.Width; }
        }

        public float AreaHeight {
            get { return view.Options.ShowRulers ? Screen.Height - view.RulerWidth : Screen.Height; }
        }

        /// <summary>
        /// The custom colour is used only while UseCustomRGB is set; the clear colour, grid
        /// contrast and the canvasColor uniform all come from here.
        /// </summary>
        public CSRGB CanvasRGB {
            get { return Pattern.canvas.UseCustomRGB ? Pattern.canvas.CustomRGB : Pattern.canvas.DefaultRGB; }
        }

        /// <summary>
        /// Weighted luma of the canvas on a 0 to 1 scale, with weights 0.3, 0.59 and 0.11. RGB
        /// (200, 200, 100) gives 0.235 + 0.463 + 0.043 = 0.741, so DrawGrid, which switches at 0.5,
        /// draws dark lines on it.
        /// </summary>
        public float CanvasBrightness {
            get { return 0 + CanvasRGB.R / 255f * 0.3f + CanvasRGB.G / 255f * 0.59f + CanvasRGB.B / 255f * 0.11f; }
        }

        public CSPattern Pattern {
            get { return view.Pattern; }
        }

        public CSOptions Options {
            get { return view.Options; }
        }

        /// <summary>
        /// Program id to uniform name to location. Filled in OnSurfaceCreated; every lookup uses
        /// the indexer, so a name that was never added for a program throws KeyNotFoundException at
        /// draw time.
        /// </summary>
        private Dictionary<int, Dictionary<string, int>> uniformLocations = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Attribute locations are looked up by name after linking; GL returns -1 for a name the
        /// linked program does not have. The generic RGBA program reads 6 floats per vertex: x, y,
        /// r, g, b, a.
        /// </summary>
        private int genericRGBAProgram;
        private int genericRGBAPositionSlot;
        private int genericRGBAColorSlot;

        /// <summary>
        /// Generic textured layout is 4 floats per vertex (x, y, u, v); DrawRulers uses it for the
        /// ruler labels.
        /// </summary>
        private int genericTexturedProgram;
        private int genericTexturedPositionSlot;
        private int genericTexturedUVSlot;

        /// <summary>
        /// Layout of 8 floats per vertex (x, y, r, g, b, a, u, v); DrawCrop uses it for the corner
        /// handles and the size digits.
        /// </summary>
        private int genericRGBATexturedProgram;
        private int genericRGBATexturedPositionSlot;
        private int genericRGBATexturedColorSlot;
        private int genericRGBATexturedUVSlot;

        private int shapeStitchProgram;
        private int shapeStitchPositionSlot;
        private int shapeStitchMetaDataSlot;
        private int shapeStitchVertexUVsSlot;
        private int shapeStitchColorRGBSlot;

        private int solidStitchProgram;
        private int solidStitchPositionSlot;
        private int solidStitchMetaDataSlot;
        private int solidStitchVertexUVsSlot;
        private int solidStitchColorRGBSlot;

        private int stitchSymbolProgram;
        private int stitchSymbolPositionSlot;
        private int stitchSymbolMetaDataSlot;
        private int stitchSymbolTextureUVSlot;
        private int stitchSymbolColorRGBSlot;

        /// <summary>
        /// The line program has no texture: only a position and one colour float per vertex, plus
        /// the uniforms set by SetGlobalUniforms and hatchingDisplay.
        /// </summary>
        private int lineStitchProgram;
        private int lineStitchPositionSlot;
        private int lineStitchColorRGBSlot;

        private int threadStitchProgram;
        private int threadStitchPositionSlot;
        private int threadStitchMetaDataSlot;
        private int threadStitchColorRGBSlot;
        
        private int symbolsSlices;

        /// <summary>
        /// Number of ruler labels (0, 10, 20, ...) stacked as rows in texture 4; DrawRulers divides
        /// by it to find the UV row of a label.
        /// </summary>
        private int rulerCount;
        /// <summary>
        /// Pixel size of the bounds of "000000" at the ruler font size; every label row in texture
        /// 4 has this size, and DrawRulers sizes each label quad from it.
        /// </summary>
        private System.Drawing.Size rulerSize;
        private const int rulerFontSize = 12;

        /// <summary>
        /// Width is the sum of the ten digit widths and height the font size, both truncated to
        /// whole pixels; the digits sit side by side in texture 5.
        /// </summary>
        private System.Drawing.Size cropTextureSize;
        /// <summary>
        /// Two entries per digit d: index 2d holds the digit's left edge and 2d + 1 its width, both
        /// as fractions of the texture width.
        /// </summary>
        private List<float> cropOffsets = new List<float>();

        /// <summary>
        /// One array buffer shared by every draw; each draw binds it and replaces its contents with
        /// GlBufferData before it sets attribute pointers.
        /// </summary>
        private int[] buffers;
        /// <summary>
        /// Six texture names by index: 0 shapes, 1 hatch, 2 symbols, 3 thread, 4 ruler labels, 5
        /// crop digits. The index passed to LoadBitmapIntoTexture and the one bound in each draw
        /// must agree.
        /// </summary>
        private int[] textures;

        /// <summary>
        /// Starts true so the first frame skips the wait in OnDrawFrame; Force sets it again, and
        /// OnDrawFrame clears it after one frame.
        /// </summary>
        private bool force = true;

        /// <summary>
        /// View offset and factor at the last UpdateVertices call. verticesFactor starts at 0,
        /// which makes the first ratio in OnDrawFrame 0 / Factor = 0, below 0.75, so the first
        /// frame always rebuilds.
        /// </summary>
        private PointF verticesOffset;
        private float verticesFactor;

        /// <summary>
        /// Frame timing: time of the previous frame in ms, ms gathered since the last display,
        /// frames counted in the window and the sum of their per-frame rates.
        /// </summary>
        private long startTime;
        private long frameRateDisplayTime;
        private int frameRateCounter;
        private double frameRateInc;

        private bool performance;

        /// <summary>
        /// Array lengths seen by the last frame; a change in any of them ends the wait in
        /// OnDrawFrame at its next check.
        /// </summary>
        private int displayStitchCount;
        private int displayNodeCount;
        private int displayBackstitchCount;

        /// <summary>
        /// Creates the locks before the factories, since each factory is handed this renderer while
        /// it is constructed. The factories are only created here; OnSurfaceCreated starts them.
        /// </summary>
        public CSRenderer(CSView view)
        {
            this.view = view;
            StitchSem = new Semaphore(1);
            BackstitchSem = new Semaphore(1);
            NodeSem = new Semaphore(1);

            StitchFactory = new CSStitchFactory(this);
            BackstitchFactory = new CSBackstitchFactory(this);
            NodeFactory = new CSNodeFactory(this);
        }

        /// <summary>
        /// While enabled, OnDrawFrame never sleeps waiting for new vertex lengths, so every frame
        /// draws at once.
        /// </summary>
        public void PerformanceMode(bool enabled)
        {
            performance = enabled;
        }

        /// <summary>
        /// Makes the next frame skip the wait. It is the way to get a prompt redraw after a change
        /// that leaves all vertex array lengths as they were, since the wait only compares lengths.
        /// </summary>
        public void Force()
        {
            force = true;
        }

        /// <summary>
        /// Runs on the render thread each time a GL context is made, including after the old one
        /// was lost, so it rebuilds every GL object. Each stitch program id is stored in its field
        /// before FillUniformLocations runs for it, because that method picks which uniforms to add
        /// by comparing the id with those fields.
        /// </summary>
        public void OnSurfaceCreated(IGL10 gl, Javax.Microedition.Khronos.Egl.EGLConfig config)
        {
            // compile vertex shaders
            var genericRGBAVertexShader = CompileShader("GenericRGBAVertex", GLES20.GlVertexShader);
            var genericTexturedVertexShader = CompileShader("GenericTexturedVertex", GLES20.GlVertexShader);
            var genericRGBATexturedVertexShader = CompileShader("GenericRGBATexturedVertex", GLES20.GlVertexShader);
            var solidStitchVertexShader = CompileShader("SolidStitchVertex", GLES20.GlVertexShader);
            var shapeStitchVertexShader = CompileShader("ShapeStitchVertex", GLES20.GlVertexShader);
            var stitchSymbolVertexShader = CompileShader("StitchSymbolVertex", GLES20.GlVertexShader);
            var lineStitchVertexShader = CompileShader("LineStitchVertex", GLES20.GlVertexShader);
            var threadStitchVertexShader = CompileShader("ThreadStitchVertex", GLES20.GlVertexShader);

            // compile fragment shaders
            var solidColorFragmentShader = CompileShader("SolidColorFragment", GLES20.GlFragmentShader);
            var texturedFragmentShader = CompileShader("TexturedFragment", GLES20.GlFragmentShader);
            var rgbaTexturedFragmentShader = CompileShader("RGBATexturedFragment", GLES20.GlFragmentShader);
            var solidStitchFragmentShader = CompileShader("SolidStitchFragment", GLES20.GlFragmentShader);
            var shapeStitchFragmentShader = CompileShader("ShapeStitchFragment", GLES20.GlFragmentShader);
            var stitchSymbolFragmentShader = CompileShader("StitchSymbolFragment", GLES20.GlFragmentShader);
            var threadStitchFragmentShader = CompileShader("ThreadStitchFragment", GLES20.GlFragmentShader);

            // create generic RGBA program
            genericRGBAProgram = GLES20.GlCreateProgram();
            // A shader object can be attached to several programs; solidColorFragmentShader is
            // attached here and again to the line program.
            GLES20.GlAttachShader(genericRGBAProgram, genericRGBAVertexShader);
            GLES20.GlAttachShader(genericRGBAProgram, solidColorFragmentShader);
            GLES20.GlLinkProgram(genericRGBAProgram);

            // populate slots
            genericRGBAPositionSlot = GLES20.GlGetAttribLocation(genericRGBAProgram, "position");
            genericRGBAColorSlot = GLES20.GlGetAttribLocation(genericRGBAProgram, "color");

            // create generic textured program
            genericTexturedProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(genericTexturedProgram, genericTexturedVertexShader);
            GLES20.GlAttachShader(genericTexturedProgram, texturedFragmentShader);
            GLES20.GlLinkProgram(genericTexturedProgram);

            // populate slots
            genericTexturedPositionSlot = GLES20.GlGetAttribLocation(genericTexturedProgram, "position");
            genericTexturedUVSlot = GLES20.GlGetAttribLocation(genericTexturedProgram, "uv");

            // The generic programs get their own uniform dictionary here. FillUniformLocations
            // would add stitch uniforms they do not have. Those of a lost context go first: a new
            // context can give the same program ids again.
            uniformLocations.Clear();
            uniformLocations.Add(genericTexturedProgram, new Dictionary<string, int>());
            uniformLocations[genericTexturedProgram].Add("texture", GLES20.GlGetUniformLocation(genericTexturedProgram, "texture"));

            // create generic RGBA-textured program
            genericRGBATexturedProgram = GLES20.GlCreateProgram();
            // The crop draws give each quad a colour alongside texture coordinates, which is why
            // this program takes both a colour and a uv attribute.
            GLES20.GlAttachShader(genericRGBATexturedProgram, genericRGBATexturedVertexShader);
            GLES20.GlAttachShader(genericRGBATexturedProgram, rgbaTexturedFragmentShader);
            GLES20.GlLinkProgram(genericRGBATexturedProgram);

            // populate slots
            genericRGBATexturedPositionSlot = GLES20.GlGetAttribLocation(genericRGBATexturedProgram, "position");
            genericRGBATexturedColorSlot = GLES20.GlGetAttribLocation(genericRGBATexturedProgram, "color");
            genericRGBATexturedUVSlot = GLES20.GlGetAttribLocation(genericRGBATexturedProgram, "uv");

            uniformLocations.Add(genericRGBATexturedProgram, new Dictionary<string, int>());
            uniformLocations[genericRGBATexturedProgram].Add("texture", GLES20.GlGetUniformLocation(genericRGBATexturedProgram, "texture"));

            // create shape stitch program
            shapeStitchProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(shapeStitchProgram, shapeStitchVertexShader);
            GLES20.GlAttachShader(shapeStitchProgram, shapeStitchFragmentShader);
            GLES20.GlLinkProgram(shapeStitchProgram);

            // populate slots
            shapeStitchPositionSlot = GLES20.GlGetAttribLocation(shapeStitchProgram, "position");
            shapeStitchMetaDataSlot = GLES20.GlGetAttribLocation(shapeStitchProgram, "metaData");
            shapeStitchVertexUVsSlot = GLES20.GlGetAttribLocation(shapeStitchProgram, "vertexUVs");
            shapeStitchColorRGBSlot = GLES20.GlGetAttribLocation(shapeStitchProgram, "colorRGB");
            // The shape program's id is already in shapeStitchProgram, so FillUniformLocations
            // adds the shape-specific names such as shapeTexture and hatchTexture for it.
            FillUniformLocations(shapeStitchProgram);

            // create solid stitch program
            solidStitchProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(solidStitchProgram, solidStitchVertexShader);
            GLES20.GlAttachShader(solidStitchProgram, solidStitchFragmentShader);
            GLES20.GlLinkProgram(solidStitchProgram);

            // populate slots
            solidStitchPositionSlot = GLES20.GlGetAttribLocation(solidStitchProgram, "position");
            solidStitchMetaDataSlot = GLES20.GlGetAttribLocation(solidStitchProgram, "metaData");
            solidStitchVertexUVsSlot = GLES20.GlGetAttribLocation(solidStitchProgram, "vertexUVs");
            solidStitchColorRGBSlot = GLES20.GlGetAttribLocation(solidStitchProgram, "colorRGB");
            FillUniformLocations(solidStitchProgram);

            // create stitch symbol program
            stitchSymbolProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(stitchSymbolProgram, stitchSymbolVertexShader);
            GLES20.GlAttachShader(stitchSymbolProgram, stitchSymbolFragmentShader);
            GLES20.GlLinkProgram(stitchSymbolProgram);

            // populate slots
            stitchSymbolPositionSlot = GLES20.GlGetAttribLocation(stitchSymbolProgram, "position");
            stitchSymbolMetaDataSlot = GLES20.GlGetAttribLocation(stitchSymbolProgram, "metaData");
            stitchSymbolTextureUVSlot = GLES20.GlGetAttribLocation(stitchSymbolProgram, "textureUV");
            stitchSymbolColorRGBSlot = GLES20.GlGetAttribLocation(stitchSymbolProgram, "colorRGB");
            FillUniformLocations(stitchSymbolProgram);

            // create thread stitch program
            threadStitchProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(threadStitchProgram, threadStitchVertexShader);
            GLES20.GlAttachShader(threadStitchProgram, threadStitchFragmentShader);
            GLES20.GlLinkProgram(threadStitchProgram);

            // populate slots
            threadStitchPositionSlot = GLES20.GlGetAttribLocation(threadStitchProgram, "position");
            threadStitchMetaDataSlot = GLES20.GlGetAttribLocation(threadStitchProgram, "metaData");
            threadStitchColorRGBSlot = GLES20.GlGetAttribLocation(threadStitchProgram, "colorRGB");
            FillUniformLocations(threadStitchProgram);

            // create line stitch program
            lineStitchProgram = GLES20.GlCreateProgram();
            GLES20.GlAttachShader(lineStitchProgram, lineStitchVertexShader);
            GLES20.GlAttachShader(lineStitchProgram, solidColorFragmentShader);
            GLES20.GlLinkProgram(lineStitchProgram);

            // populate slots
            lineStitchPositionSlot = GLES20.GlGetAttribLocation(lineStitchProgram, "position");
            lineStitchColorRGBSlot = GLES20.GlGetAttribLocation(lineStitchProgram, "colorRGB");
            FillUniformLocations(lineStitchProgram);

            // generate buffers and textures
            buffers = new int[1];
            GLES20.GlGenBuffers(1, buffers, 0);

            textures = new int[6];
            GLES20.GlGenTextures(6, textures, 0);

            // prepare textures
            PrepareShapeTexture();
            // Texture building needs the names generated above and reads the pattern as it is now:
            // the symbol atlas is sized from the colour count and the ruler labels from the
            // pattern dimensions. These Prepare methods are called only from here.
            PrepareHatchTexture();
            PrepareSymbolsTexture();
            PrepareThreadTexture();
            PrepareRulerTexture();
            PrepareCropTexture();

            // start vertex factories. They outlive a lost context, and a thread starts only once.
            if (!StitchFactory.IsAlive)
                StitchFactory.Start();
            if (!BackstitchFactory.IsAlive)
                BackstitchFactory.Start();
            if (!NodeFactory.IsAlive)
                NodeFactory.Start();
        }

        public void OnSurfaceChanged(IGL10 gl, int width, int height)
        {
            // Screen feeds the pixel-to-clip conversions and the visible-range maths. The
            // viewport follows the size, since a resize keeps the context and its old viewport.
            GLES20.GlViewport(0, 0, width, height);
            Screen = new SizeF(width, height);
        }

        /// <summary>
        /// Per frame: optional frame-rate sampling, a wait of up to one second for new vertex data,
        /// a clear in the canvas colour, a vertex rebuild when the view has drifted, then all
        /// layers in a fixed order.
        /// </summary>
        public void OnDrawFrame(IGL10 gl)
        {
            if (FrameRateView != null)
            {
                // startTime is 0 only before the first timed frame, which just records the time
                // below.
                if (startTime > 0)
                {
                    var timeDelta = Java.Lang.JavaSystem.CurrentTimeMillis() - startTime;
                    frameRateDisplayTime += timeDelta;
                    // Averages per-frame rates rather than dividing frames by elapsed time: frames
                    // 20 ms apart add 50 each, so after 26 frames (520 ms, past the 500 ms window)
                    // the sum 1300 / 26 = 50 is shown.
                    frameRateInc += 1000.0 / timeDelta;
                    frameRateCounter++;

                    if (frameRateDisplayTime > 500)
                    {
                        // A TextView may only be changed on the UI thread, hence the posted
                        // lambda; it captures this local value, which the reset below does not
                        // touch.
                        var frameRate = frameRateInc / frameRateCounter;

                        (view.Context as Activity).RunOnUiThread(() =>
                        {
                            FrameRateView.Text = Math.Round(frameRate).ToString();
                        });

                        // Resetting all three starts the next window of about 500 ms.
                        frameRateDisplayTime = 0;
                        frameRateInc = 0;
                        frameRateCounter = 0;
                    }
                }

                startTime = Java.Lang.JavaSystem.CurrentTimeMillis();
            }

            // Throttle: up to 10 checks with a 100 ms sleep after each, so at most about one
            // second. The check runs before the sleep, so if something already changed no sleep
            // happens at all.
            for (int i = 0; i < 10; i++)
            {
                // Only lengths are compared, so new arrays of equal length do not end the wait.
                // Example: shape plus solid lengths 500 + 1000 against a stored 1500 keep
                // sleeping; once a new shape array of 600 floats is in place, the next check
                // breaks.
                if (performance || force || displayStitchCount != StitchShapeVertices.Length + StitchSolidVertices.Length || displayBackstitchCount != BackstitchVertices.Length || displayNodeCount != NodeShapeVertices.Length)
                    break;

                Java.Lang.Thread.Sleep(100);
            }

            // Remember the lengths this frame draws with, for the comparison in the next frame.
            displayStitchCount = StitchShapeVertices.Length + StitchSolidVertices.Length;
            displayBackstitchCount = BackstitchVertices.Length;
            displayNodeCount = NodeShapeVertices.Length;

            // One-shot: Force affects only the frame that follows it.
            force = false;

            // The canvas colour is the background; grid, veils and symbols are drawn over it.
            GLES20.GlClearColor(CanvasRGB.R / 255.0f, CanvasRGB.G / 255.0f, CanvasRGB.B / 255.0f, 1.0f);
            GLES20.GlClear(GLES20.GlColorBufferBit | GLES20.GlDepthBufferBit);

            var offsetDiffX = Math.Abs(Offset.X - verticesOffset.X);
            var offestDiffY = Math.Abs(Offset.Y - verticesOffset.Y);
            // Ratio of the smaller to the larger factor, always at most 1, so zooming in and out
            // are treated alike.
            var factorDiff = verticesFactor > Factor ? Factor / verticesFactor : verticesFactor / Factor;

            // Rebuild when zoom changed by more than about a quarter or the pan moved over a
            // quarter of the screen. Example: built at factor 20, now 28 gives 20 / 28 = 0.71,
            // below 0.75, so rebuild; 25 gives 0.8, no rebuild. A 300 px pan on a 1080 px wide
            // screen exceeds 270 and rebuilds.
            if (factorDiff < 0.75 || offsetDiffX > Screen.Width * 0.25 || offestDiffY > Screen.Height * 0.25)
            {
                UpdateVertices();
                verticesFactor = Factor;
                verticesOffset = Offset;
            }

            // Read once so every layer of this frame uses the same offset and factor; between
            // rebuilds these current values reach the stitch programs through SetGlobalUniforms on
            // every draw.
            var offset = Offset;
            var factor = Factor;

            // Painter's order: each later layer lies over the earlier ones, so grid lines cross
            // the stitches and the rulers cover the pattern along their strips.
            DrawStitches(offset, factor);
            DrawGrid(offset, factor);
            DrawBackstitch(offset, factor);
            DrawNodes(offset, factor);
            DrawCrop(offset, factor);
            DrawDiagonal(offset, factor);
            DrawRulers(offset, factor);
        }

        /// <summary>
        /// Draws the stitch arrays in one of two ways: in Stitches mode only the thread array with
        /// texture 3; otherwise solid fills, shape fills and then symbols. All of it runs under
        /// StitchSem.
        /// </summary>
        private void DrawStitches(PointF offset, float factor)
        {
            // Read once per call so every pass of this draw uses the same value.
            var hatchingDisplay = (int)StitchHatchingDisplay;

            // Alpha blending for every pass here; it is switched off again at the end, so layers
            // that never enable it, such as the grid, draw opaque.
            GLES20.GlEnable(GLES20.GlBlend);
            GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
            GLES20.GlBlendEquation(GLES20.GlFuncAdd);

            if (StitchDisplay == CSOptions.StitchDisplayMode.Stitches)
            {
                // Acquire sits outside the try and Release after the catch; since the catch takes
                // every Exception, a failing GL call or a missing uniform key still reaches
                // Release and the lock is handed back.
                StitchSem.Acquire();
                try
                {
                    if (StitchThreadVertices.Length != 0)
                    {
                        GLES20.GlUseProgram(threadStitchProgram);
                        SetGlobalUniforms(threadStitchProgram, offset, factor);

                        // MakeBuffer copies the array into native memory; GlBufferData then copies
                        // that into the shared GL buffer, replacing whatever the previous pass put
                        // there.
                        var buffer = MakeBuffer(StitchThreadVertices);

                        // Bound before the pointer calls, because GlVertexAttribPointer offsets
                        // refer to the buffer bound at that moment.
                        GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                        GLES20.GlBufferData(GLES20.GlArrayBuffer, StitchThreadVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                        GLES20.GlActiveTexture(GLES20.GlTexture0);
                        GLES20.GlBindTexture(GLES20.GlTexture2d, textures[3]);
                        // A sampler uniform takes the texture unit number, here 0 to match
                        // GlTexture0, not the texture name.
                        GLES20.GlUniform1i(uniformLocations[threadStitchProgram]["threadTexture"], 0);

                        GLES20.GlEnableVertexAttribArray(threadStitchPositionSlot);
                        // Stride 4 floats (16 bytes): position at byte 0, metaData at 8, colorRGB
                        // at 12.
                        GLES20.GlVertexAttribPointer(threadStitchPositionSlot, 2, GLES20.GlFloat, false, 4 * sizeof(float), 0 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(threadStitchMetaDataSlot);
                        GLES20.GlVertexAttribPointer(threadStitchMetaDataSlot, 1, GLES20.GlFloat, false, 4 * sizeof(float), 2 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(threadStitchColorRGBSlot);
                        GLES20.GlVertexAttribPointer(threadStitchColorRGBSlot, 1, GLES20.GlFloat, false, 4 * sizeof(float), 3 * sizeof(float));

                        // Vertex count is floats / 4; with GlTriangles each group of 3 vertices
                        // forms one triangle.
                        GLES20.GlDrawArrays(GLES20.GlTriangles, 0, StitchThreadVertices.Length / 4);

                        // Disabled after the draw, so a later program does not keep reading this
                        // layout through a slot it does not set itself.
                        GLES20.GlDisableVertexAttribArray(threadStitchPositionSlot);
                        GLES20.GlDisableVertexAttribArray(threadStitchMetaDataSlot);
                        GLES20.GlDisableVertexAttribArray(threadStitchColorRGBSlot);
                    }
                }
                catch (Exception e)
                {
                    Android.Util.Log.Info("evtelio", "Renderer (stitches) exception: " + e.Message);
                }
                StitchSem.Release();
            }
            else
            {
                StitchSem.Acquire();
                try
                {
                    if (StitchSolidVertices.Length != 0)
                    {
                        // Fill passes run only with colour fill on or hatching shown; the symbol
                        // pass further down runs either way.
                        if (Options.ColorFill || hatchingDisplay > 0)
                        {
                            GLES20.GlUseProgram(solidStitchProgram);
                            SetGlobalUniforms(solidStitchProgram, offset, factor);
                            GLES20.GlUniform1i(uniformLocations[solidStitchProgram]["hatchingDisplay"], hatchingDisplay);

                            var buffer = MakeBuffer(StitchSolidVertices);

                            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                            GLES20.GlBufferData(GLES20.GlArrayBuffer, StitchSolidVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                            // The solid program samples only the hatch texture, on unit 1; the
                            // shape program below binds the shape texture to unit 0 and the hatch
                            // texture to unit 1.
                            GLES20.GlActiveTexture(GLES20.GlTexture1);
                            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[1]);
                            GLES20.GlUniform1i(uniformLocations[solidStitchProgram]["hatchTexture"], 1);

                            GLES20.GlEnableVertexAttribArray(solidStitchPositionSlot);
                            // Stride 5 floats: position at 0, metaData at 2, vertexUVs at 3,
                            // colorRGB at 4; the last three are one float each.
                            GLES20.GlVertexAttribPointer(solidStitchPositionSlot, 2, GLES20.GlFloat, false, 5 * sizeof(float), 0 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(solidStitchMetaDataSlot);
                            GLES20.GlVertexAttribPointer(solidStitchMetaDataSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 2 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(solidStitchVertexUVsSlot);
                            GLES20.GlVertexAttribPointer(solidStitchVertexUVsSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 3 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(solidStitchColorRGBSlot);
                            GLES20.GlVertexAttribPointer(solidStitchColorRGBSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 4 * sizeof(float));

                            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, StitchSolidVertices.Length / 5);

                            GLES20.GlDisableVertexAttribArray(solidStitchPositionSlot);
                            GLES20.GlDisableVertexAttribArray(solidStitchMetaDataSlot);
                            GLES20.GlDisableVertexAttribArray(solidStitchVertexUVsSlot);
                            GLES20.GlDisableVertexAttribArray(solidStitchColorRGBSlot);
                        }
                    }

                    // Drawn after the solid pass, so shape fills lie over solid fills where they
                    // overlap.
                    if (StitchShapeVertices.Length != 0)
                    {
                        if (Options.ColorFill || hatchingDisplay > 0)
                        {
                            GLES20.GlUseProgram(shapeStitchProgram);
                            SetGlobalUniforms(shapeStitchProgram, offset, factor);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["hatchingDisplay"], hatchingDisplay);

                            var buffer = MakeBuffer(StitchShapeVertices);

                            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                            GLES20.GlBufferData(GLES20.GlArrayBuffer, StitchShapeVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                            GLES20.GlActiveTexture(GLES20.GlTexture0);
                            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[0]);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["shapeTexture"], 0);

                            GLES20.GlActiveTexture(GLES20.GlTexture1);
                            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[1]);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["hatchTexture"], 1);

                            GLES20.GlEnableVertexAttribArray(shapeStitchPositionSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchPositionSlot, 2, GLES20.GlFloat, false, 5 * sizeof(float), 0 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchMetaDataSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchMetaDataSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 2 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchVertexUVsSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchVertexUVsSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 3 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchColorRGBSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchColorRGBSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 4 * sizeof(float));

                            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, StitchShapeVertices.Length / 5);

                            GLES20.GlDisableVertexAttribArray(shapeStitchPositionSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchMetaDataSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchVertexUVsSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchColorRGBSlot);
                        }
                    }

                    // Symbols come last, over both fill passes; colorSymbols passes the
                    // ColorSymbols option to the shader as 1 or 0.
                    if (StitchSymbolVertices.Length != 0)
                    {
                        GLES20.GlUseProgram(stitchSymbolProgram);
                        SetGlobalUniforms(stitchSymbolProgram, offset, factor);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["hatchingDisplay"], hatchingDisplay);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["colorSymbols"], Options.ColorSymbols ? 1 : 0);

                        var buffer = MakeBuffer(StitchSymbolVertices);

                        GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                        GLES20.GlBufferData(GLES20.GlArrayBuffer, StitchSymbolVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                        GLES20.GlActiveTexture(GLES20.GlTexture0);
                        GLES20.GlBindTexture(GLES20.GlTexture2d, textures[2]);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["symbolsTexture"], 0);

                        GLES20.GlEnableVertexAttribArray(stitchSymbolPositionSlot);
                        // Stride 6 floats: position at 0, metaData at 2, textureUV at 3 (two
                        // floats), colorRGB at 5.
                        GLES20.GlVertexAttribPointer(stitchSymbolPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolMetaDataSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolMetaDataSlot, 1, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolTextureUVSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolTextureUVSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 3 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolColorRGBSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolColorRGBSlot, 1, GLES20.GlFloat, false, 6 * sizeof(float), 5 * sizeof(float));

                        GLES20.GlDrawArrays(GLES20.GlTriangles, 0, StitchSymbolVertices.Length / 6);

                        GLES20.GlDisableVertexAttribArray(stitchSymbolPositionSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolMetaDataSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolTextureUVSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolColorRGBSlot);
                    }
                }
                catch (Exception e)
                {
                    Android.Util.Log.Info("evtelio", "Renderer (stitches) exception: " + e.Message);
                }
                StitchSem.Release();
            }

            GLES20.GlDisable(GLES20.GlBlend);
        }

        /// <summary>
        /// Builds all grid and centre-line rectangles into one RGBA list on the CPU each frame and
        /// draws them in a single call without blending. Lines are generated only for the visible
        /// range of columns and rows.
        /// </summary>
        private void DrawGrid(PointF offset, float factor)
        {
            // d is the step between drawn lines: every line from 10 density-independent pixels per
            // cell up, every 5th from 5 to under 10, every 10th below 5. Factor 12 on a DPIFactor
            // 2 screen gives 6, so d = 5.
            var d = 1;
            var factorWithDPI = factor / view.DPIFactor;

            if (factorWithDPI < 5)
                d = 10;
            else if (factorWithDPI < 10)
                d = 5;

            // Dark grey lines (0.2) on a canvas of brightness 0.5 or more, light grey (0.8) on a
            // darker one.
            var lineBrightness = (CanvasBrightness >= 0.5f) ? 0.2f : 0.8f;

            const int lineMinWidth = 1;
            const int lineMinHeight = 1;

            // First visible column from the pan: offset.X -130 at factor 20 gives floor(6.5) = 6.
            // The snap below turns it into 6 - 6 % 5 = 5 for d = 5, so drawn lines stay on the
            // same columns while panning.
            var col1 = (int)Math.Floor(-offset.X / factor);
            var row1 = (int)Math.Floor(-offset.Y / factor);

            col1 -= col1 % d;
            row1 -= row1 % d;

            // A positive offset, with the pattern starting inside the area, gives a negative
            // index; it is clamped to 0 after the snap.
            if (col1 < 0)
                col1 = 0;
            if (row1 < 0)
                row1 = 0;

            // Cells that fit on screen plus one, so the line at the far edge is included; then
            // capped so the range ends at Pattern.Width, the closing border, inclusive.
            var width = (int)Math.Ceiling(Screen.Width / factor) + 1;
            var height = (int)Math.Ceiling(Screen.Height / factor) + 1;

            if (col1 + width > Pattern.Width + 1)
                width = Pattern.Width - col1 + 1;
            if (row1 + height > Pattern.Height + 1)
                height = Pattern.Height - row1 + 1;

            // When the range was capped and is not a multiple of d it is lengthened; e.g. Width
            // 47, col1 0, d 5 gives 48, and 48 + 5 - 3 + 1 = 51. The loops still stop at the
            // pattern border through their own break.
            if (width == Pattern.Width - col1 + 1 && width % d != 0)
                width += d - width % d + 1;
            if (height == Pattern.Height - row1 + 1 && height % d != 0)
                height += d - height % d + 1;

            var lineVertices = new List<float>();

            // Line widths scale with zoom as 3.5 and 1.0 times Factor / 20: at Factor 20 that is
            // 3.5 and 1 px, at Factor 10 it is 1.75 and 0.5, the latter raised to the 1 px
            // minimum.
            var scaleFactor = Factor / 20;

            // Tiny lines are canvas-coloured and 1.2 scale wide, drawn centred on every tenth
            // line, which is 3.5 scale wide; the thick line thus shows as two thin parallel lines
            // with canvas between.
            var tinyLineColorR = CanvasRGB.R / 255f;
            var tinyLineColorG = CanvasRGB.G / 255f;
            var tinyLineColorB = CanvasRGB.B / 255f;

            // grid lines
            if (Options.ShowGrid)
            {
                // vertical lines
                for (int col2 = col1; col2 < col1 + width; col2 += d)
                {
                    // A border at a width that is not a multiple of 10 is left to the
                    // last-vertical-line block below. Width 47 with d 1: column 47 breaks here;
                    // Width 50: column 50 is drawn here as a thick line.
                    if (col2 > Pattern.Width || (col2 == Pattern.Width && col2 % 10 > 0))
                        break;

                    // Every tenth line is the thick one.
                    var lineWidth = (col2 % 10 == 0) ? 3.5f * scaleFactor : 1.0f * scaleFactor;
                    if (lineWidth < lineMinWidth)
                        lineWidth = lineMinWidth;

                    // Lines reach 1.75 scale above the pattern's top edge; below, the longer reach
                    // is used only when the bottom border is a thick line (Height a multiple of
                    // 10). Both are at least half a pixel.
                    var lineTopExtension = 1.75f * scaleFactor;
                    var lineBottomExtension = (Pattern.Height % 10 == 0) ? 1.75f * scaleFactor : 0.5f * scaleFactor;
                    if (lineTopExtension < lineMinHeight * 0.5f)
                        lineTopExtension = lineMinHeight * 0.5f;
                    if (lineBottomExtension < lineMinHeight * 0.5f)
                        lineBottomExtension = lineMinHeight * 0.5f;

                    var x = offset.X + col2 * factor - lineWidth * 0.5f + AreaOffset;
                    // When the pattern's top is above the area, lines start at 0; when its bottom
                    // is below the area, they end at AreaHeight.
                    var y = offset.Y > 0 ? offset.Y - lineTopExtension : 0;
                    var ye = (offset.Y + Pattern.Height * factor < AreaHeight) ? offset.Y + Pattern.Height * factor + lineBottomExtension : AreaHeight;

                    // VerticesForRect is given pixel coordinates plus Screen; the draw below reads
                    // its output as 6 floats per vertex.
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineWidth, ye - y), Screen, lineBrightness, lineBrightness, lineBrightness, 1.0f));
                }

                // horizontal lines
                for (int row2 = row1; row2 < row1 + height; row2 += d)
                {
                    if (row2 > Pattern.Height || (row2 == Pattern.Height && row2 % 10 > 0))
                        break;

                    var lineHeight = (row2 % 10 == 0) ? 3.5f * scaleFactor : 1.0f * scaleFactor;
                    if (lineHeight < lineMinHeight)
                        lineHeight = lineMinHeight;

                    // Horizontal lines have no extension at either end and are clamped to the
                    // visible area width.
                    var y = offset.Y + row2 * factor - lineHeight * 0.5f;
                    var x = offset.X > 0 ? offset.X : 0;
                    var xe = (offset.X + Pattern.Width * factor < AreaWidth) ? offset.X + Pattern.Width * factor : AreaWidth;
                    // AreaOffset is added after the clamp, so the clamp works in area coordinates
                    // and the result lands right of the left ruler.
                    x += AreaOffset;
                    xe += AreaOffset;

                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, xe - x, lineHeight), Screen, lineBrightness, lineBrightness, lineBrightness, 1.0f));
                }

                // tiny lines
                if (d == 1)
                {
                    // The tiny lines need the tenth columns only, so col1 is rounded up to the
                    // next multiple of 10: 23 becomes 30.
                    if (col1 % 10 > 0)
                        col1 += 10 - (col1 % 10);

                    for (int col2 = col1; col2 < col1 + width; col2 += 10)
                    {
                        if (col2 > Pattern.Width)
                            break;

                        // Fixed 1.2 scale width with no 1 px minimum, unlike the thick line it
                        // sits on.
                        var lineWidth = 1.2f * scaleFactor;

                        var x = offset.X + col2 * factor - lineWidth * 0.5f + AreaOffset;
                        var y = offset.Y > 0 ? offset.Y - lineWidth * 0.5f : 0;
                        var ye = (offset.Y + Pattern.Height * factor < AreaHeight) ? offset.Y + Pattern.Height * factor + lineWidth * 0.5f : AreaHeight;

                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineWidth, ye - y), Screen, tinyLineColorR, tinyLineColorG, tinyLineColorB, 1.0f));
                    }

                    if (row1 % 10 > 0)
                        row1 += 10 - (row1 % 10);

                    for (int row2 = row1; row2 < row1 + height; row2 += 10)
                    {
                        if (row2 > Pattern.Height)
                            break;

                        var lineHeight = 1.2f * scaleFactor;

                        var y = offset.Y + row2 * factor - lineHeight * 0.5f;
                        var x = offset.X > 0 ? offset.X : 0;
                        var xe = (offset.X + Pattern.Width * factor < AreaWidth) ? offset.X + Pattern.Width * factor : AreaWidth;
                        x += AreaOffset;
                        xe += AreaOffset;

                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, xe - x, lineHeight), Screen, tinyLineColorR, tinyLineColorG, tinyLineColorB, 1.0f));
                    }
                }

                // last vertical line extension
                if (Pattern.Width % 10 > 0)
                {
                    // Reached when Width is not a multiple of 10, since the vertical loop stops
                    // before such a border; e.g. Width 47 gets its closing line here at the thin
                    // width.
                    var col2 = (float)Pattern.Width;
                    var lineWidth = 1.0f * scaleFactor;
                    if (lineWidth < lineMinWidth)
                        lineWidth = lineMinWidth;

                    var lineTopExtension = 1.75f * scaleFactor;
                    var lineBottomExtension = (Pattern.Height % 10 == 0) ? 1.75f * scaleFactor : 0.5f * scaleFactor;
                    if (lineTopExtension < lineMinHeight * 0.5f)
                        lineTopExtension = lineMinHeight * 0.5f;
                    if (lineBottomExtension < lineMinHeight * 0.5f)
                        lineBottomExtension = lineMinHeight * 0.5f;

                    var x = offset.X + col2 * factor - lineWidth * 0.5f + AreaOffset;
                    var y = offset.Y > 0 ? offset.Y - lineTopExtension : 0;
                    var ye = (offset.Y + Pattern.Height * factor < AreaHeight) ? offset.Y + Pattern.Height * factor + lineBottomExtension : AreaHeight;

                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineWidth, ye - y), Screen, lineBrightness, lineBrightness, lineBrightness, 1.0f));
                }

                // last horizontal line extension
                if (Pattern.Height % 10 > 0)
                {
                    var row2 = (float)Pattern.Height;
                    var lineHeight = 1.0f * scaleFactor;
                    if (lineHeight < lineMinHeight)
                        lineHeight = lineMinHeight;

                    var lineTopExtension = 1.75f * scaleFactor;
                    // For the bottom border the extensions run left and right, and the right one
                    // is the longer 1.75 scale only when Width is a multiple of 10.
                    var lineBottomExtension = (Pattern.Width % 10 == 0) ? 1.75f * scaleFactor : 0.5f * scaleFactor;
                    if (lineTopExtension < lineMinWidth * 0.5f)
                        lineTopExtension = lineMinWidth * 0.5f;
                    if (lineBottomExtension < lineMinWidth * 0.5f)
                        lineBottomExtension = lineMinWidth * 0.5f;

                    var y = offset.Y + row2 * factor - lineHeight * 0.5f;
                    var x = offset.X > 0 ? offset.X - lineTopExtension : 0;
                    var xe = (offset.X + Pattern.Width * factor < AreaWidth) ? offset.X + Pattern.Width * factor + lineBottomExtension : AreaWidth;
                    x += AreaOffset;
                    xe += AreaOffset;

                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, xe - x, lineHeight), Screen, lineBrightness, lineBrightness, lineBrightness, 1.0f));
                }
            }

            // center lines
            if (Options.ShowCenterlines)
            {
                // Integer division: for an odd size the centre line sits on the cell edge left of
                // or above the middle; Width 47 gives column 23.
                var cx = Pattern.Width / 2;
                var cy = Pattern.Height / 2;

                // Fixed 3 px, scaled by neither zoom nor density, in pure red; drawn after the
                // grid lines so they lie on top of them.
                const float lineWidth = 3.0f;

                var x = offset.X + cx * factor + AreaOffset - lineWidth * 0.5f;
                var y = offset.Y > 0 ? offset.Y : 0;
                var ye = (offset.Y + Pattern.Height * factor < AreaHeight) ? offset.Y + Pattern.Height * factor : AreaHeight;

                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineWidth, ye - y), Screen, 1.0f, 0.0f, 0.0f, 1.0f));

                y = offset.Y + cy * factor - lineWidth * 0.5f;
                x = offset.X > 0 ? offset.X : 0;
                var xe = (offset.X + Pattern.Width * factor < AreaWidth) ? offset.X + Pattern.Width * factor : AreaWidth;
                x += AreaOffset;
                xe += AreaOffset;

                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, xe - x, lineWidth), Screen, 1.0f, 0.0f, 0.0f, 1.0f));
            }

            // One draw for all grid and centre geometry; the list is empty only when both ShowGrid
            // and ShowCenterlines are off.
            if (lineVertices.Count > 0)
            {
                GLES20.GlUseProgram(genericRGBAProgram);

                var buffer = MakeBuffer(lineVertices.ToArray());

                GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

                GLES20.GlEnableVertexAttribArray(genericRGBAPositionSlot);
                GLES20.GlVertexAttribPointer(genericRGBAPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

                GLES20.GlEnableVertexAttribArray(genericRGBAColorSlot);
                GLES20.GlVertexAttribPointer(genericRGBAColorSlot, 4, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

                GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 6);

                GLES20.GlDisableVertexAttribArray(genericRGBAPositionSlot);
                GLES20.GlDisableVertexAttribArray(genericRGBAColorSlot);
            }
        }

        /// <summary>
        /// Draws backstitch through the line program under BackstitchSem. Returns before taking the
        /// lock when backstitch is hidden, so a hidden layer never waits on it.
        /// </summary>
        private void DrawBackstitch(PointF offset, float factor)
        {
            if (!Options.ShowBackstitch)
                return;

            BackstitchSem.Acquire();
            try
            {
                var hatchingDisplay = (int)BackstitchHatchingDisplay;

                // Blending is switched on only when there is something to draw, and off again
                // inside the same block.
                if (BackstitchVertices.Length != 0)
                {
                    GLES20.GlEnable(GLES20.GlBlend);
                    GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
                    GLES20.GlBlendEquation(GLES20.GlFuncAdd);

                    GLES20.GlUseProgram(lineStitchProgram);
                    SetGlobalUniforms(lineStitchProgram, offset, factor);
                    GLES20.GlUniform1i(uniformLocations[lineStitchProgram]["hatchingDisplay"], hatchingDisplay);

                    var b = MakeBuffer(BackstitchVertices);

                    GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                    GLES20.GlBufferData(GLES20.GlArrayBuffer, BackstitchVertices.Length * sizeof(float), b, GLES20.GlStaticDraw);

                    GLES20.GlEnableVertexAttribArray(lineStitchPositionSlot);
                    // Stride 3 floats: position at 0, colorRGB at 2.
                    GLES20.GlVertexAttribPointer(lineStitchPositionSlot, 2, GLES20.GlFloat, false, 3 * sizeof(float), 0 * sizeof(float));

                    GLES20.GlEnableVertexAttribArray(lineStitchColorRGBSlot);
                    GLES20.GlVertexAttribPointer(lineStitchColorRGBSlot, 1, GLES20.GlFloat, false, 3 * sizeof(float), 2 * sizeof(float));

                    GLES20.GlDrawArrays(GLES20.GlTriangles, 0, BackstitchVertices.Length / 3);

                    GLES20.GlDisableVertexAttribArray(lineStitchPositionSlot);
                    GLES20.GlDisableVertexAttribArray(lineStitchColorRGBSlot);

                    GLES20.GlDisable(GLES20.GlBlend);
                }
            }
            catch (Exception e)
            {
                Android.Util.Log.Info("evtelio", "Renderer (backstitch) exception: " + e.Message);
            }
            BackstitchSem.Release();
        }

        /// <summary>
        /// Mirrors DrawStitches without the solid fill: Stitches mode draws NodeThreadVertices with
        /// texture 3, other modes draw NodeShapeVertices and then NodeSymbolVertices. Exceptions
        /// are caught silently, and NodeSem is released after either path.
        /// </summary>
        private void DrawNodes(PointF offset, float factor)
        {
            var hatchingDisplay = (int)NodeHatchingDisplay;

            GLES20.GlEnable(GLES20.GlBlend);
            GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
            GLES20.GlBlendEquation(GLES20.GlFuncAdd);

            if (StitchDisplay == CSOptions.StitchDisplayMode.Stitches)
            {
                NodeSem.Acquire();
                try
                {
                    if (NodeThreadVertices.Length != 0)
                    {
                        GLES20.GlUseProgram(threadStitchProgram);
                        SetGlobalUniforms(threadStitchProgram, offset, factor);

                        var buffer = MakeBuffer(NodeThreadVertices);

                        GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                        GLES20.GlBufferData(GLES20.GlArrayBuffer, NodeThreadVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                        GLES20.GlActiveTexture(GLES20.GlTexture0);
                        GLES20.GlBindTexture(GLES20.GlTexture2d, textures[3]);
                        GLES20.GlUniform1i(uniformLocations[threadStitchProgram]["threadTexture"], 0);

                        GLES20.GlEnableVertexAttribArray(threadStitchPositionSlot);
                        GLES20.GlVertexAttribPointer(threadStitchPositionSlot, 2, GLES20.GlFloat, false, 4 * sizeof(float), 0 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(threadStitchMetaDataSlot);
                        GLES20.GlVertexAttribPointer(threadStitchMetaDataSlot, 1, GLES20.GlFloat, false, 4 * sizeof(float), 2 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(threadStitchColorRGBSlot);
                        GLES20.GlVertexAttribPointer(threadStitchColorRGBSlot, 1, GLES20.GlFloat, false, 4 * sizeof(float), 3 * sizeof(float));

                        GLES20.GlDrawArrays(GLES20.GlTriangles, 0, NodeThreadVertices.Length / 4);

                        GLES20.GlDisableVertexAttribArray(threadStitchPositionSlot);
                        GLES20.GlDisableVertexAttribArray(threadStitchMetaDataSlot);
                        GLES20.GlDisableVertexAttribArray(threadStitchColorRGBSlot);
                    }
                }
                catch (Exception) { }
                NodeSem.Release();
            }
            else
            {
                NodeSem.Acquire();
                try
                {
                    if (NodeShapeVertices.Length != 0)
                    {
                        // Same gate as the stitch fills: colour fill on or NodeHatchingDisplay
                        // above zero; the node symbols below draw either way.
                        if (Options.ColorFill || hatchingDisplay > 0)
                        {
                            GLES20.GlUseProgram(shapeStitchProgram);
                            SetGlobalUniforms(shapeStitchProgram, offset, factor);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["hatchingDisplay"], hatchingDisplay);

                            var buffer = MakeBuffer(NodeShapeVertices);

                            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                            GLES20.GlBufferData(GLES20.GlArrayBuffer, NodeShapeVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                            GLES20.GlActiveTexture(GLES20.GlTexture0);
                            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[0]);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["shapeTexture"], 0);

                            GLES20.GlActiveTexture(GLES20.GlTexture1);
                            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[1]);
                            GLES20.GlUniform1i(uniformLocations[shapeStitchProgram]["hatchTexture"], 1);

                            GLES20.GlEnableVertexAttribArray(shapeStitchPositionSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchPositionSlot, 2, GLES20.GlFloat, false, 5 * sizeof(float), 0 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchMetaDataSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchMetaDataSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 2 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchVertexUVsSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchVertexUVsSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 3 * sizeof(float));

                            GLES20.GlEnableVertexAttribArray(shapeStitchColorRGBSlot);
                            GLES20.GlVertexAttribPointer(shapeStitchColorRGBSlot, 1, GLES20.GlFloat, false, 5 * sizeof(float), 4 * sizeof(float));

                            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, NodeShapeVertices.Length / 5);

                            GLES20.GlDisableVertexAttribArray(shapeStitchPositionSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchMetaDataSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchVertexUVsSlot);
                            GLES20.GlDisableVertexAttribArray(shapeStitchColorRGBSlot);
                        }
                    }

                    if (NodeSymbolVertices.Length != 0)
                    {
                        GLES20.GlUseProgram(stitchSymbolProgram);
                        SetGlobalUniforms(stitchSymbolProgram, offset, factor);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["hatchingDisplay"], hatchingDisplay);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["colorSymbols"], Options.ColorSymbols ? 1 : 0);

                        var buffer = MakeBuffer(NodeSymbolVertices);

                        GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                        GLES20.GlBufferData(GLES20.GlArrayBuffer, NodeSymbolVertices.Length * sizeof(float), buffer, GLES20.GlStaticDraw);

                        GLES20.GlActiveTexture(GLES20.GlTexture0);
                        GLES20.GlBindTexture(GLES20.GlTexture2d, textures[2]);
                        GLES20.GlUniform1i(uniformLocations[stitchSymbolProgram]["symbolsTexture"], 0);

                        GLES20.GlEnableVertexAttribArray(stitchSymbolPositionSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolMetaDataSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolMetaDataSlot, 1, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolTextureUVSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolTextureUVSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 3 * sizeof(float));

                        GLES20.GlEnableVertexAttribArray(stitchSymbolColorRGBSlot);
                        GLES20.GlVertexAttribPointer(stitchSymbolColorRGBSlot, 1, GLES20.GlFloat, false, 6 * sizeof(float), 5 * sizeof(float));

                        GLES20.GlDrawArrays(GLES20.GlTriangles, 0, NodeSymbolVertices.Length / 6);

                        GLES20.GlDisableVertexAttribArray(stitchSymbolPositionSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolMetaDataSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolTextureUVSlot);
                        GLES20.GlDisableVertexAttribArray(stitchSymbolColorRGBSlot);
                    }
                }
                catch (Exception) { }
                NodeSem.Release();
            }

            GLES20.GlDisable(GLES20.GlBlend);
        }

        /// <summary>
        /// Draws a left and a bottom ruler strip, a tick for each visible row and column and a
        /// label every tenth one from texture 4. Being the last layer of the frame, the strips
        /// cover the pattern beneath them.
        /// </summary>
        private void DrawRulers(PointF offset, float factor)
        {
            if (!Options.ShowRulers)
                return;

            // Unlike DrawGrid the start is not snapped to a step; each index in the visible range
            // is tested by the filter below.
            var col1 = (int)Math.Floor(-offset.X / factor);
            var row1 = (int)Math.Floor(-offset.Y / factor);

            if (col1 < 0)
                col1 = 0;
            if (row1 < 0)
                row1 = 0;

            var width = (int)Math.Ceiling(Screen.Width / factor) + 1;
            var height = (int)Math.Ceiling(Screen.Height / factor) + 1;

            if (col1 + width > Pattern.Width + 1)
                width = Pattern.Width - col1 + 1;
            if (row1 + height > Pattern.Height + 1)
                height = Pattern.Height - row1 + 1;

            var lineVertices = new List<float>();
            var textureVertices = new List<float>();

            // The left strip spans the full height and the bottom strip starts at RulerWidth, so
            // their corner is painted once.
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(0, 0, view.RulerWidth, Screen.Height), Screen, 0.25f, 0.25f, 0.25f, 1.0f));
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(view.RulerWidth, Screen.Height - view.RulerWidth, Screen.Width - view.RulerWidth, view.RulerWidth), Screen, 0.25f, 0.25f, 0.25f, 1.0f));

            for (int col2 = col1; col2 < col1 + width; col2++)
            {
                // Below 10 px per cell only every fifth column gets a tick; this uses the raw
                // pixel factor, not FactorWithDPI.
                if (col2 % 5 > 0 && factor < 10)
                    continue;

                // Every fifth tick is 2 × 6 dp, the others 1 × 3 dp, scaled by DPIFactor into
                // pixels.
                float lineWidth = col2 % 5 == 0 ? 2 : 1;
                float lineHeight = col2 % 5 == 0 ? 6 : 3;
                lineWidth *= view.DPIFactor;
                lineHeight *= view.DPIFactor;

                var x = AreaOffset + offset.X + col2 * factor - lineWidth * 0.5f;
                // Bottom ticks hang down from the top edge of the bottom strip; a tick that would
                // land in the left strip is skipped.
                var y = Screen.Height - view.RulerWidth;
                if (x < view.RulerWidth)
                    continue;
                
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineWidth, lineHeight), Screen, 1f, 1f, 1f, 1f));

                // The column index is never negative after the clamp, so this is true only for
                // multiples of 10.
                if (col2 % 10 <= 0)
                {
                    const int hoffset = 8;

                    // Label row in texture 4: column 30 with 13 labels gives v = 3 / 13 ≈ 0.231
                    // and a row height of 1 / 13 ≈ 0.077.
                    var v = (float)(col2 / 10) / rulerCount;
                    var rowHeight = 1.0f / rulerCount;

                    // The quad swaps the label's width and height and is centred on the tick, 8 dp
                    // below the strip's top edge.
                    var vx = AreaOffset + offset.X + col2 * factor - rulerSize.Height / 2;
                    var vy = Screen.Height - view.RulerWidth + hoffset * view.DPIFactor;

                    // UV corners are listed one by one, unlike the row labels, so the horizontal
                    // text row is mapped sideways onto the narrow upright quad.
                    var letterUVs = new PointF[] {
                        new PointF(1, v),
                        new PointF(0, v),
                        new PointF(0, v + rowHeight),
                        new PointF(1, v + rowHeight)
                    };
                    textureVertices.AddRange(CSRendererTexturedVertex.VerticesForRect(new RectangleF(vx, vy, rulerSize.Height, rulerSize.Width), Screen, letterUVs));
                }
            }

            for (int row2 = row1; row2 < row1 + height; row2++)
            {
                if (row2 % 5 > 0 && factor < 10)
                    continue;

                float lineWidth = row2 % 5 == 0 ? 2 : 1;
                float lineHeight = row2 % 5 == 0 ? 6 : 3;
                lineWidth *= view.DPIFactor;
                lineHeight *= view.DPIFactor;

                // Left ticks grow leftwards from the inner edge of the left strip; a tick below
                // the top of the bottom strip is skipped.
                var x = view.RulerWidth - lineHeight;
                var y = offset.Y + row2 * factor - lineWidth * 0.5f;
                if (y > Screen.Height - view.RulerWidth)
                    continue;
                
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(x, y, lineHeight, lineWidth), Screen, 1f, 1f, 1f, 1f));

                if (row2 % 10 <= 0)
                {
                    const int hoffset = 8;

                    var v = (float)(row2 / 10) / rulerCount;
                    var rowHeight = 1.0f / rulerCount;

                    // Labels in the texture are right-aligned in their row, so this puts the
                    // label's right end 8 dp left of the strip's inner edge.
                    var vx = view.RulerWidth - rulerSize.Width - hoffset * view.DPIFactor;
                    var vy = offset.Y + row2 * factor - rulerSize.Height / 2;

                    // Row labels use their texture row as a plain rectangle, so their text is not
                    // turned.
                    textureVertices.AddRange(CSRendererTexturedVertex.VerticesForRect(new RectangleF(vx, vy, rulerSize.Width, rulerSize.Height), Screen, new RectangleF(0, v, 1, rowHeight)));
                }
            }

            // The two strips are always added, so this draw never has an empty list.
            GLES20.GlUseProgram(genericRGBAProgram);

            var buffer = MakeBuffer(lineVertices.ToArray());

            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
            GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

            GLES20.GlEnableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlVertexAttribPointer(genericRGBAPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

            GLES20.GlEnableVertexAttribArray(genericRGBAColorSlot);
            GLES20.GlVertexAttribPointer(genericRGBAColorSlot, 4, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 6);

            GLES20.GlDisableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlDisableVertexAttribArray(genericRGBAColorSlot);

            // Label text is antialiased white on transparent, so it needs blending to sit on the
            // dark strip.
            if (textureVertices.Count > 0)
            {
                GLES20.GlEnable(GLES20.GlBlend);
                GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
                GLES20.GlBlendEquation(GLES20.GlFuncAdd);

                GLES20.GlUseProgram(genericTexturedProgram);

                buffer = MakeBuffer(textureVertices.ToArray());

                GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                GLES20.GlBufferData(GLES20.GlArrayBuffer, textureVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

                GLES20.GlActiveTexture(GLES20.GlTexture0);
                // Texture 4 has no mipmaps, so labels sample the full-size image only.
                GLES20.GlBindTexture(GLES20.GlTexture2d, textures[4]);
                GLES20.GlUniform1i(uniformLocations[genericTexturedProgram]["texture"], 0);

                GLES20.GlEnableVertexAttribArray(genericTexturedPositionSlot);
                GLES20.GlVertexAttribPointer(genericTexturedPositionSlot, 2, GLES20.GlFloat, false, 4 * sizeof(float), 0 * sizeof(float));

                GLES20.GlEnableVertexAttribArray(genericTexturedUVSlot);
                GLES20.GlVertexAttribPointer(genericTexturedUVSlot, 2, GLES20.GlFloat, false, 4 * sizeof(float), 2 * sizeof(float));

                GLES20.GlDrawArrays(GLES20.GlTriangles, 0, textureVertices.Count / 4);

                GLES20.GlDisableVertexAttribArray(genericTexturedPositionSlot);
                GLES20.GlDisableVertexAttribArray(genericTexturedUVSlot);
                GLES20.GlDisable(GLES20.GlBlend);
            }
        }

        /// <summary>
        /// Shades everything outside the crop rectangle, outlines it, adds corner handles while
        /// editing and prints its width and height in cells from the digits texture. Returns at
        /// once when the pattern has no crop.
        /// </summary>
        private void DrawCrop(PointF offset, float factor)
        {
            var crop = Pattern.Crop;
            if (crop == null)
                return;

            RectangleF cropRect;
            // While a corner is dragged the view's pixel rectangle is drawn as it is; otherwise it
            // comes from the crop cells. Col1 5, Row1 2, 10 × 8 cells, factor 20, offset (-40, 30)
            // and AreaOffset 50 give left 110, top 70 and size 200 × 160.
            if (view.CropState == CSView.CropStates.MoveFirst || view.CropState == CSView.CropStates.MoveSecond)
                cropRect = new RectangleF(view.CropRect.Left, view.CropRect.Top, view.CropRect.Width, view.CropRect.Height);
            else
                cropRect = new RectangleF(AreaOffset + offset.X + crop.Col1 * factor, offset.Y + crop.Row1 * factor, crop.Width * factor, crop.Height * factor);

            const float outlineWidthDP = 1.5f;
            const float markerSizeDP = 10;

            // Show state: a white veil at 0.7 with black outline and text. Any other state: a
            // black veil at 0.5 with white outline and text, plus corner handles.
            var veilOpacity = (view.CropState == CSView.CropStates.Show) ? 0.7f : 0.5f;
            var veilBrightness = (view.CropState == CSView.CropStates.Show) ? 1 : 0;
            var outlineBrightness = (view.CropState == CSView.CropStates.Show) ? 0 : 1;
            var outlineWidth = view.DPIFactor * outlineWidthDP;
            var textBrightness = (view.CropState == CSView.CropStates.Show) ? 0 : 1;
            var markerSize = view.DPIFactor * markerSizeDP;

            // Each handle is two discs: an outer one of radius markerSize in the outline colour
            // and an inner one smaller by the outline width in the accent colour (0.97, 0, 1),
            // leaving a ring.
            var markerLineWidth = outlineWidth;
            var markerOffset = markerSize - markerLineWidth;

            GLES20.GlEnable(GLES20.GlBlend);
            GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
            GLES20.GlBlendEquation(GLES20.GlFuncAdd);

            var lineVertices = new List<float>();

            // veil
            if (cropRect.Top > 0)
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Left, 0, cropRect.Width, cropRect.Top), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

            // The strips above and below span only the crop's width; the side strips span the full
            // area height and so cover the corners, and no pixel is shaded twice. Each strip is
            // added only when its condition leaves room for it.
            if (cropRect.Bottom < AreaHeight)
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Left, cropRect.Bottom, cropRect.Width, AreaHeight - cropRect.Bottom), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

            // The left strip starts at AreaOffset, so the left ruler is not shaded.
            if (cropRect.Left - AreaOffset > 0)
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(AreaOffset, 0, cropRect.Left - AreaOffset, AreaHeight), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

            if (cropRect.Right < Screen.Width)
                lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Right, 0, Screen.Width - cropRect.Right, AreaHeight), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

            // outline lines
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Left - outlineWidth * 0.5f, cropRect.Top - outlineWidth * 0.5f, cropRect.Width + outlineWidth, outlineWidth), Screen, outlineBrightness, outlineBrightness, outlineBrightness, 1f));
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Left - outlineWidth * 0.5f, cropRect.Bottom - outlineWidth * 0.5f, cropRect.Width + outlineWidth, outlineWidth), Screen, outlineBrightness, outlineBrightness, outlineBrightness, 1f));
            // The top and bottom bars are widened by one outline width to fill the corners; the
            // side bars span only the height between them.
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Left - outlineWidth * 0.5f, cropRect.Top, outlineWidth, cropRect.Height), Screen, outlineBrightness, outlineBrightness, outlineBrightness, 1f));
            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(cropRect.Right - outlineWidth * 0.5f, cropRect.Top, outlineWidth, cropRect.Height), Screen, outlineBrightness, outlineBrightness, outlineBrightness, 1f));

            // The four outline bars are always present, so this draw never has an empty list.
            GLES20.GlUseProgram(genericRGBAProgram);
            
            var buffer = MakeBuffer(lineVertices.ToArray());

            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
            GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

            GLES20.GlEnableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlVertexAttribPointer(genericRGBAPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

            GLES20.GlEnableVertexAttribArray(genericRGBAColorSlot);
            GLES20.GlVertexAttribPointer(genericRGBAColorSlot, 4, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 6);

            GLES20.GlDisableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlDisableVertexAttribArray(genericRGBAColorSlot);

            // Attribute pointers are set once for both the handle and the digit draws. They refer
            // to buffers[0], still bound from the upload above; later GlBufferData calls replace
            // that buffer's data while the pointers stay attached to it.
            GLES20.GlUseProgram(genericRGBATexturedProgram);

            GLES20.GlEnableVertexAttribArray(genericRGBATexturedPositionSlot);
            GLES20.GlVertexAttribPointer(genericRGBATexturedPositionSlot, 2, GLES20.GlFloat, false, 8 * sizeof(float), 0 * sizeof(float));

            GLES20.GlEnableVertexAttribArray(genericRGBATexturedColorSlot);
            GLES20.GlVertexAttribPointer(genericRGBATexturedColorSlot, 4, GLES20.GlFloat, false, 8 * sizeof(float), 2 * sizeof(float));

            GLES20.GlEnableVertexAttribArray(genericRGBATexturedUVSlot);
            GLES20.GlVertexAttribPointer(genericRGBATexturedUVSlot, 2, GLES20.GlFloat, false, 8 * sizeof(float), 6 * sizeof(float));

            if (view.CropState != CSView.CropStates.Show)
            {
                // UV rectangle (0.5, 0.5, 0.5, 0.5) selects the quadrant of texture 0 where
                // PrepareShapeTexture draws a circle, so each handle quad shows as a disc.
                var markerUVs = new RectangleF(0.5f, 0.5f, 0.5f, 0.5f);

                lineVertices.Clear();

                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cropRect.Left - markerSize, cropRect.Top - markerSize, markerSize * 2, markerSize * 2), Screen, markerUVs, outlineBrightness, outlineBrightness, outlineBrightness, 1));
                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cropRect.Left - markerOffset, cropRect.Top - markerOffset, markerOffset * 2, markerOffset * 2), Screen, markerUVs, 0.97f, 0, 1, 1));

                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cropRect.Right - markerSize, cropRect.Bottom - markerSize, markerSize * 2, markerSize * 2), Screen, markerUVs, outlineBrightness, outlineBrightness, outlineBrightness, 1));
                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cropRect.Right - markerOffset, cropRect.Bottom - markerOffset, markerOffset * 2, markerOffset * 2), Screen, markerUVs, 0.97f, 0, 1, 1));

                buffer = MakeBuffer(lineVertices.ToArray());

                GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

                GLES20.GlActiveTexture(GLES20.GlTexture0);
                GLES20.GlBindTexture(GLES20.GlTexture2d, textures[0]);
                GLES20.GlUniform1i(uniformLocations[genericRGBATexturedProgram]["texture"], 0);

                GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 8);
            }

            lineVertices.Clear();
            // While dragging, the size comes from the pixel rectangle: 203 px at factor 20 is
            // 10.15, rounded to 10 cells.
            var width = (view.CropState == CSView.CropStates.MoveFirst || view.CropState == CSView.CropStates.MoveSecond) ? (int)Math.Round(view.CropRect.Width / factor) : crop.Width;
            var widthString = width.ToString();
            var height = (view.CropState == CSView.CropStates.MoveFirst || view.CropState == CSView.CropStates.MoveSecond) ? (int)Math.Round(view.CropRect.Height / factor) : crop.Height;
            var heightString = height.ToString();

            var textHeight = cropTextureSize.Height;
            var labelIndices = new int[] { 0, 1 };
            var labels = new string[] { widthString, heightString };

            // Label 0 is the width, drawn centred above the top edge; label 1 is the height, drawn
            // beside the right edge.
            foreach (var labelIndex in labelIndices)
            {
                var size = labels[labelIndex].Length;

                var digits = new List<int>();
                var totalWidth = 0f;
                for (int j = 0; j < size; j++)
                {
                    var character = labels[labelIndex].Substring(j, 1);

                    try
                    {
                        // Convert.ToInt16 turns a one-character digit string into 0 to 9; any
                        // other character throws, is caught and is left out of both the digit list
                        // and the width.
                        var index = Convert.ToInt16(character);

                        var offsetIndex = index * 2;
                        digits.Add(index);

                        // Pixel width of a digit from its share of the texture: a 150 px texture
                        // and a share of 0.08 give 12 px.
                        totalWidth += cropTextureSize.Width * cropOffsets[offsetIndex + 1];
                    }
                    catch { }
                }

                // The label is drawn only if it fits along its edge: 1.5 × its width in Show
                // state, its width plus 1.5 text heights while editing. Two digits of 32 px with
                // text height 28 need 32 + 42 = 74 px, which a 200 px edge allows.
                var veilThreshold = (view.CropState == CSView.CropStates.Show) ? totalWidth * 1.5f : totalWidth + textHeight * 1.5f;
                var available = (labelIndex == 0) ? cropRect.Width : cropRect.Height;

                if (veilThreshold < available)
                {
                    float cx;
                    // Both labels start one text height plus 3 px above the top edge; the height
                    // label overrides cy below.
                    var cy = cropRect.Top - textHeight - 3;

                    switch (labelIndex)
                    {
                        case 0:
                            // Centres the run of digits on the top edge and lays them left to
                            // right, each quad as wide as its digit.
                            cx = cropRect.Left + cropRect.Width / 2 - totalWidth / 2;

                            foreach (var index in digits)
                            {
                                var offsetIndex = index * 2;

                                var uvOffset = cropOffsets[offsetIndex];
                                var length = cropOffsets[offsetIndex + 1];

                                var ow = cropTextureSize.Width * length;

                                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cx, cy, ow, textHeight), Screen, new RectangleF(uvOffset, 0, length, 1), textBrightness, textBrightness, textBrightness, 1));

                                cx += ow;
                            }

                            break;

                        case 1:
                            // The height label sits 3 px right of the right edge, its digits
                            // stacked downward and centred on the edge's midpoint. Each quad is
                            // textHeight wide and as tall as the digit is wide, and the explicit
                            // UV corners map the glyph sideways.
                            cx = cropRect.Right + 3;
                            cy = cropRect.Top + cropRect.Height / 2 - totalWidth / 2;

                            foreach (var index in digits)
                            {
                                var offsetIndex = index * 2;

                                var uvOffset = cropOffsets[offsetIndex];
                                var length = cropOffsets[offsetIndex + 1];

                                var oh = cropTextureSize.Width * length;

                                lineVertices.AddRange(CSRendererRGBATexturedVertex.VerticesForRect(new RectangleF(cx, cy, textHeight, oh), Screen, new PointF[] { new PointF(uvOffset, 1), new PointF(uvOffset + length, 1), new PointF(uvOffset + length, 0), new PointF(uvOffset, 0) }, textBrightness, textBrightness, textBrightness, 1));

                                cy += oh;
                            }

                            break;
                    }
                }
            }

            // Digits sample texture 5 through the same program and attribute pointers as the
            // handles.
            if (lineVertices.Count > 0)
            {
                buffer = MakeBuffer(lineVertices.ToArray());

                GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
                GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

                GLES20.GlActiveTexture(GLES20.GlTexture0);
                GLES20.GlBindTexture(GLES20.GlTexture2d, textures[5]);
                GLES20.GlUniform1i(uniformLocations[genericRGBATexturedProgram]["texture"], 0);

                GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 8);
            }

            GLES20.GlDisableVertexAttribArray(genericRGBATexturedPositionSlot);
            GLES20.GlDisableVertexAttribArray(genericRGBATexturedColorSlot);
            GLES20.GlDisableVertexAttribArray(genericRGBATexturedUVSlot);

            GLES20.GlDisable(GLES20.GlBlend);
        }

        /// <summary>
        /// Draws two stepped lines across the pattern, one cell per row, and shades the cells
        /// outside the band between them. While an end is moved its lines and corner handle take
        /// the accent colour, and its column includes view.DiagonalDelta.
        /// </summary>
        private void DrawDiagonal(PointF offset, float factor)
        {
            if (Pattern.Diagonal == null)
                return;

            const float pointSize = 2.5f;

            var lineVertices = new List<float>();

            // Show state: a white veil at 0.7; while moving: a black veil at 0.5 with handles
            // drawn.
            var veilOpacity = (view.DiagonalState == CSView.DiagonalStates.Show) ? 0.7f : 0.5f;
            var veilBrightness = (view.DiagonalState == CSView.DiagonalStates.Show) ? 1 : 0;
            var pointBrightnesses = new float[3];
            var secondPointBrightnesses = new float[3];

            // In Show state both brightness arrays are new float[3], all zeros, so the lines draw
            // black; while moving, the line of the moving end is (0.97, 0, 1) and the other white.
            if (view.DiagonalState == CSView.DiagonalStates.Show)
            {
                pointBrightnesses = new float[3];
                secondPointBrightnesses = new float[3];
            }
            else
            {
                pointBrightnesses = view.DiagonalState == CSView.DiagonalStates.MoveFirst ? new float[3] { 0.97f, 0, 1 } : new float[] { 1, 1, 1 };
                secondPointBrightnesses = view.DiagonalState == CSView.DiagonalStates.MoveSecond ? new float[3] { 0.97f, 0, 1 } : new float[] { 1, 1, 1 };
            }

            // Line thickness and handle size: 2.5 dp, in pixels.
            var pointSizeRelevant = pointSize * view.DPIFactor;

            // DiagonalDelta is added only to the end being dragged; the other end keeps its stored
            // column.
            var diagonalCol1 = view.DiagonalState == CSView.DiagonalStates.MoveFirst ? Pattern.Diagonal.Col1 + view.DiagonalDelta : Pattern.Diagonal.Col1;
            var diagonalCol2 = view.DiagonalState == CSView.DiagonalStates.MoveSecond ? Pattern.Diagonal.Col2 + view.DiagonalDelta : Pattern.Diagonal.Col2;

            // A dragged end may not pass the other one: it is pinned to the column of the fixed
            // end.
            if (diagonalCol1 >= diagonalCol2)
            {
                if (view.DiagonalState == CSView.DiagonalStates.MoveFirst)
                    diagonalCol1 = diagonalCol2;
                if (view.DiagonalState == CSView.DiagonalStates.MoveSecond)
                    diagonalCol2 = diagonalCol1;
            }

            // When the first end is dragged onto the second, the two lines coincide, so the second
            // is coloured as moving too.
            if (diagonalCol1 == diagonalCol2 && view.DiagonalState == CSView.DiagonalStates.MoveFirst)
                secondPointBrightnesses = new float[3] { 0.97f, 0, 1 };

            var width = (int)Math.Ceiling(Screen.Width / factor);
            var height = (int)Math.Ceiling(Screen.Height / factor);

            var col1 = (int)Math.Floor(-offset.X / factor);
            var row1 = (int)Math.Floor(-offset.Y / factor);
            var col2 = col1 + width;
            var row2 = row1 + height;

            if (col1 < 0)
                col1 = 0;
            if (col2 >= Pattern.Width)
                col2 = Pattern.Width - 1;
            if (row2 >= Pattern.Height)
                row2 = Pattern.Height - 1;

            // Direction 1: both lines step one cell right per row going down; a start column below
            // 0 enters at the left edge on row -column. Width 10, Height 6, diagonalCol1 -2 starts
            // at column 0, row 2, and the loop stops at column 4 once the row reaches 6.
            if (Pattern.Diagonal.Direction == 1)
            {
                int diagonalRow;

                // A start at -(Height - 1) or further puts the first end at the bottom-left
                // corner, where a square handle is drawn while editing.
                if (diagonalCol1 <= -Pattern.Height + 1 && view.DiagonalState != CSView.DiagonalStates.Show)
                {
                    var px = AreaOffset + offset.X;
                    var py = offset.Y + Pattern.Height * factor;
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant, py - pointSizeRelevant, pointSizeRelevant * 2, pointSizeRelevant * 2), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));
                }

                if (diagonalCol1 < 0)
                {
                    diagonalRow = diagonalCol1 * -1;
                    diagonalCol1 = 0;
                }
                else
                    diagonalRow = 0;

                // Shades each row from the pattern's left edge up to the line: in the example
                // above rows 3, 4 and 5 get 1, 2 and 3 cells.
                for (int col2d = diagonalCol1; col2d <= Pattern.Width; col2d++)
                {
                    var px = AreaOffset + offset.X + col2d * factor;
                    var py = offset.Y + diagonalRow * factor;
                    var pcw = px - AreaOffset - offset.X;
                    float pch;

                    if (diagonalRow >= Pattern.Height)
                        break;

                    // At the right edge the rest of the rows are shaded in one rectangle reaching
                    // the bottom.
                    pch = (col2d == Pattern.Width && diagonalRow < Pattern.Height) ? (Pattern.Height - diagonalRow) * factor : factor;
                    
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(AreaOffset + offset.X, py, pcw, pch), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

                    // The vertical step segment is left out on the pattern's left and right edges.
                    if (col2d > 0 && col2d < Pattern.Width)
                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant * 0.5f, py, pointSizeRelevant, factor), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));

                    // The horizontal segment joins this step to the previous one, so the first
                    // column of the loop has none.
                    if (col2d > diagonalCol1)
                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - factor - pointSizeRelevant * 0.5f, py - pointSizeRelevant * 0.5f, factor + pointSizeRelevant, pointSizeRelevant), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));

                    diagonalRow++;
                }

                // A second end at Width or beyond sits at the top-right corner and gets a square
                // handle while editing.
                if (diagonalCol2 >= Pattern.Width && view.DiagonalState != CSView.DiagonalStates.Show)
                {
                    var px = AreaOffset + offset.X + Pattern.Width * factor;
                    var py = offset.Y;
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant, py - pointSizeRelevant, pointSizeRelevant * 2, pointSizeRelevant * 2), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));
                }

                if (diagonalCol2 < 0)
                {
                    diagonalRow = diagonalCol2 * -1;
                    diagonalCol2 = 0;
                }
                else
                    diagonalRow = 0;

                // The second line shades whole columns from the top down to the line, so the
                // region above and right of it is veiled.
                for (int col2d = diagonalCol2; col2d < Pattern.Width; col2d++)
                {
                    var px = AreaOffset + offset.X + col2d * factor;
                    var py = offset.Y + diagonalRow * factor;
                    // The shaded height grows by one row per column and is the full pattern height
                    // once the line has left the bottom edge. E.g. diagonalCol2 7 with Width 10
                    // shades columns 7, 8 and 9 to 1, 2 and 3 rows.
                    var vh = (diagonalRow < Pattern.Height) ? factor * (diagonalRow + 1) : Pattern.Height * factor;
                    
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px, offset.Y, factor, vh), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

                    if (diagonalRow < Pattern.Height)
                    {
                        if (col2d > 0)
                            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant * 0.5f, py - pointSizeRelevant * 0.5f, pointSizeRelevant, factor + pointSizeRelevant), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));
 
                        // The horizontal segment sits below the cell and is left out on the last
                        // row, where the pattern edge lies.
                        if (diagonalRow < Pattern.Height - 1)
                            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px, py + factor - pointSizeRelevant * 0.5f, factor, pointSizeRelevant), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));
                    }

                    diagonalRow++;
                }
            }
            else
            {
                int diagonalRow;
                
                // Other direction: the lines step one cell left per row going down, and a first
                // end at column 0 or less sits at the top-left corner, marked with a square handle
                // while editing.
                if (diagonalCol1 <= 0 && view.DiagonalState != CSView.DiagonalStates.Show)
                {
                    var px = AreaOffset + offset.X;
                    var py = offset.Y;
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant, py - pointSizeRelevant, pointSizeRelevant * 2, pointSizeRelevant * 2), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));
                }

                // A start column beyond Width enters at the right edge on row column - Width:
                // Width 10, column 12 starts at column 10, row 2.
                if (diagonalCol1 > Pattern.Width)
                {
                    diagonalRow = diagonalCol1 - Pattern.Width;
                    diagonalCol1 = Pattern.Width;
                }
                else
                    diagonalRow = 0;

                // Shades the column left of each step from the top down to the line: diagonalCol1
                // 3 shades columns 2, 1 and 0 to 1, 2 and 3 rows.
                for (int col2d = diagonalCol1; col2d > 0; col2d--)
                {
                    var px = AreaOffset + offset.X + col2d * factor;
                    var py = offset.Y + diagonalRow * factor;
                    var ph = (diagonalRow < Pattern.Height) ? factor * (diagonalRow + 1) : Pattern.Height * factor;

                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - factor, offset.Y, factor, ph), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

                    if (diagonalRow < Pattern.Height)
                    {
                        if (col2d < Pattern.Width)
                            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant * 0.5f, py - pointSizeRelevant * 0.5f, pointSizeRelevant, factor + pointSizeRelevant), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));

                        if (diagonalRow < Pattern.Height - 1)
                            lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - factor, py + factor - pointSizeRelevant * 0.5f, factor, pointSizeRelevant), Screen, pointBrightnesses[0], pointBrightnesses[1], pointBrightnesses[2], 1.0f));
                    }

                    diagonalRow++;
                }

                // The bottom-right corner is reached at Width + Height - 1 or beyond, where the
                // second end gets a square handle while editing.
                if (diagonalCol2 >= Pattern.Width + Pattern.Height - 1 && view.DiagonalState != CSView.DiagonalStates.Show)
                {
                    var px = AreaOffset + offset.X + Pattern.Width * factor;
                    var py = offset.Y + Pattern.Height * factor;
                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant, py - pointSizeRelevant, pointSizeRelevant * 2, pointSizeRelevant * 2), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));
                }

                if (diagonalCol2 > Pattern.Width)
                {
                    diagonalRow = diagonalCol2 - Pattern.Width;
                    diagonalCol2 = Pattern.Width;
                }
                else
                    diagonalRow = 0;

                // Shades each row from the line to the pattern's right edge, stopping once the row
                // passes the bottom.
                for (int col2d = diagonalCol2; col2d >= 0; col2d--)
                {
                    if (diagonalRow >= Pattern.Height)
                        break;

                    var px = AreaOffset + offset.X + col2d * factor;
                    var py = offset.Y + diagonalRow * factor;
                    // At column 0 the rest of the height is shaded in one rectangle covering the
                    // full width of the remaining rows.
                    var pw = (Pattern.Width - col2d) * factor;
                    var ph = (col2d == 0 && diagonalRow < Pattern.Height) ? (Pattern.Height - diagonalRow) * factor : factor;

                    lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px, py, pw, ph), Screen, veilBrightness, veilBrightness, veilBrightness, veilOpacity));

                    if (col2d < diagonalCol2)
                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant * 0.5f, py - pointSizeRelevant * 0.5f, factor + pointSizeRelevant, pointSizeRelevant), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));

                    if (col2d < Pattern.Width && col2d > 0)
                        lineVertices.AddRange(CSRendererRGBAVertex.VerticesForRect(new RectangleF(px - pointSizeRelevant * 0.5f, py, pointSizeRelevant, factor), Screen, secondPointBrightnesses[0], secondPointBrightnesses[1], secondPointBrightnesses[2], 1.0f));

                    diagonalRow++;
                }
            }

            // Nothing to draw, e.g. when both lines fall outside the pattern, so no GL state is
            // touched.
            if (lineVertices.Count == 0)
                return;

            GLES20.GlEnable(GLES20.GlBlend);
            GLES20.GlBlendFunc(GLES20.GlSrcAlpha, GLES20.GlOneMinusSrcAlpha);
            GLES20.GlBlendEquation(GLES20.GlFuncAdd);

            GLES20.GlUseProgram(genericRGBAProgram);

            var buffer = MakeBuffer(lineVertices.ToArray());

            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, buffers[0]);
            GLES20.GlBufferData(GLES20.GlArrayBuffer, lineVertices.Count * sizeof(float), buffer, GLES20.GlStaticDraw);

            GLES20.GlEnableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlVertexAttribPointer(genericRGBAPositionSlot, 2, GLES20.GlFloat, false, 6 * sizeof(float), 0 * sizeof(float));

            GLES20.GlEnableVertexAttribArray(genericRGBAColorSlot);
            GLES20.GlVertexAttribPointer(genericRGBAColorSlot, 4, GLES20.GlFloat, false, 6 * sizeof(float), 2 * sizeof(float));

            GLES20.GlDrawArrays(GLES20.GlTriangles, 0, lineVertices.Count / 6);

            GLES20.GlDisableVertexAttribArray(genericRGBAPositionSlot);
            GLES20.GlDisableVertexAttribArray(genericRGBAColorSlot);

            GLES20.GlDisable(GLES20.GlBlend);
        }

        /// <summary>
        /// Draws four white shapes on transparent in the 2 × 2 quadrants of a 512 px bitmap and
        /// uploads it as mipmapped texture 0. In quadrant coordinates: top-left the band |y - x| ≤
        /// 0.4, top-right the wider band |y - x| ≤ 0.6, bottom-left the triangle with x + y ≤ 1,
        /// bottom-right a circle filling the quadrant.
        /// </summary>
        private void PrepareShapeTexture()
        {
            var textureSize = 256;

            var bitmap = Bitmap.CreateBitmap(textureSize * 2, textureSize * 2, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            
            var paint = new Paint();
            paint.SetStyle(Paint.Style.Fill);
            paint.Color = Color.White;

            // Quadrant i sits at column i % 2 and row i / 2, each 256 px square.
            for (int i = 0; i < 4; i++)
            {
                var x = (i % 2) * textureSize;
                var y = i / 2 * textureSize;

                if (i == 0)
                {
                    var path = new Path();
                    path.MoveTo(x, y);

                    path.LineTo(x + textureSize * 0.4f, y);
                    path.LineTo(x + textureSize, y + textureSize * 0.6f);
                    path.LineTo(x + textureSize, y + textureSize);
                    path.LineTo(x + textureSize * 0.6f, y + textureSize);
                    path.LineTo(x, y + textureSize * 0.4f);
                    path.LineTo(x, y);
                    path.Close();

                    canvas.DrawPath(path, paint);
                }

                if (i == 1)
                {
                    var path = new Path();
                    path.MoveTo(x, y);

                    path.LineTo(x + textureSize * 0.6f, y);
                    path.LineTo(x + textureSize, y + textureSize * 0.4f);
                    path.LineTo(x + textureSize, y + textureSize);
                    path.LineTo(x + textureSize * 0.4f, y + textureSize);
                    path.LineTo(x, y + textureSize * 0.6f);
                    path.LineTo(x, y);
                    path.Close();

                    canvas.DrawPath(path, paint);
                }

                if (i == 2)
                {
                    var path = new Path();
                    path.MoveTo(x, y);

                    path.LineTo(x, y + textureSize);
                    path.LineTo(x + textureSize, y);
                    path.LineTo(x, y);
                    path.Close();

                    canvas.DrawPath(path, paint);
                }

                if (i == 3)
                {
                    canvas.DrawCircle(x + textureSize * 0.5f, y + textureSize * 0.5f, textureSize * 0.5f, paint);
                }
            }

            LoadBitmapIntoTexture(bitmap, 0, true);

            paint.Dispose();
            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Fills a 256 px square with parallel white 45° strokes on transparent and uploads it as
        /// mipmapped texture 1, which the fill programs sample for hatching.
        /// </summary>
        private void PrepareHatchTexture()
        {
            var textureSize = 256;

            var bitmap = Bitmap.CreateBitmap(textureSize, textureSize, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);

            // Stroke 0.08 × 256 = 20.48 px; successive lines start 2 strokes (40.96 px) apart
            // vertically.
            var strokeWidth = textureSize * 0.08f;

            var paint = new Paint();
            paint.StrokeWidth = strokeWidth;
            paint.SetStyle(Paint.Style.Stroke);
            paint.Color = Color.White;

            var offset = textureSize * 0.2f;

            // Each line runs from x = -offset to size + offset while rising by size, a slope of 1;
            // starting at -size - offset and running past size + offset covers the whole square,
            // and the 51.2 px margin keeps line ends outside it.
            var col = -textureSize - offset;
            while (col <= textureSize + offset)
            {
                canvas.DrawLine(-offset, col - offset, textureSize + offset, col + textureSize + offset, paint);
                col += strokeWidth * 2;
            }

            paint.Dispose();

            LoadBitmapIntoTexture(bitmap, 1, true);

            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Renders every pattern colour's Symbol in white into a square atlas of symbolsSlices ×
        /// symbolsSlices cells and uploads it as mipmapped texture 2. Colours fill it column by
        /// column: colour j goes to column j / slices, row j % slices, so colour 13 of 30 lands in
        /// column 2, row 1.
        /// </summary>
        private void PrepareSymbolsTexture()
        {
            // 30 colours give ceil(5.48) = 6 slices.
            symbolsSlices = (int)Math.Ceiling(Math.Sqrt(Pattern.Colors.Count));

            const int textureSize = 64;

            var size = textureSize * symbolsSlices;
            var resolution = 0;
            // Smallest power of two strictly above 64 × slices: 6 slices need 384 px and get 512;
            // 4 slices need exactly 256 and still get 512.
            for (int i = 2; i <= 16; i++)
            {
                resolution = (int)Math.Pow(2, i);
                if (resolution > size)
                    break;
            }

            // Cells can be fractional: 512 / 6 ≈ 85.33 px.
            var slice = (float)resolution / symbolsSlices;

            var bitmap = Bitmap.CreateBitmap(resolution, resolution, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);

            var font = CSFont.fonts["symbols"];

            var paint = new Paint();
            paint.AntiAlias = true;
            paint.TextSize = slice * 0.7f;
            paint.SetTypeface(font.typeface);
            paint.Color = Color.White;

            var textBounds = new Android.Graphics.Rect();

            for (int i = 0; i < symbolsSlices; i++)
            {
                var index = i * symbolsSlices;

                if (index > Pattern.Colors.Count)
                    break;

                // The last column may be partly filled; lastIndex stops the inner loop at the
                // colour count.
                var lastIndex = (index + symbolsSlices > Pattern.Colors.Count) ? Pattern.Colors.Count : index + symbolsSlices;

                for (int j = index, k = 0; j < lastIndex; j++, k++)
                {
                    var color = Pattern.Colors[j];

                    // Only the first character is measured for centring, while the whole Symbol
                    // string is drawn.
                    paint.GetTextBounds(color.Symbol, 0, 1, textBounds);

                    // Centres the measured box in its cell; subtracting textBounds.Left and Top
                    // turns the box position into the baseline point DrawText needs.
                    var x = i * slice + (slice * 0.5f) - (textBounds.Width() * 0.5f);
                    var y = k * slice + (slice * 0.5f) - (textBounds.Height() * 0.5f);

                    canvas.DrawText(color.Symbol, x - textBounds.Left, y - textBounds.Top, paint);
                }
            }

            paint.Dispose();
            textBounds.Dispose();

            LoadBitmapIntoTexture(bitmap, 2, true);

            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Builds texture 3, a 512 px bitmap of 12 cells of 128 px in four columns and three rows,
        /// leaving the fourth row empty, by filling curved bands with two floss images and drawing
        /// two glyphs. Later if blocks paint over earlier ones, so their order decides which band
        /// lies on top in each cell.
        /// </summary>
        private void PrepareThreadTexture()
        {
            const float slice = 128f;
            const int textureSize = 512;

            // Four outlines in a unit square, scaled to a cell before drawing: path1 is a band
            // from top-left to bottom-right and path2 from bottom-left to top-right, each reaching
            // 0.3 along the edges; path3 and path4 run the same two ways but reach 0.6. Their long
            // sides are quadratic curves with control points from CSGeometry.GetQuadControlPoint.
            var path1 = new Path();
            path1.MoveTo(0, 0);
            path1.LineTo(0.3f, 0);
            var ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.3f, 0), new PointF(1.0f, 0.7f), 0.1f);
            path1.QuadTo(ctrlPoint.X, ctrlPoint.Y, 1.0f, 0.7f);
            path1.LineTo(1.0f, 1.0f);
            path1.LineTo(0.7f, 1.0f);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.7f, 1.0f), new PointF(0, 0.3f), -0.1f);
            path1.QuadTo(ctrlPoint.X, ctrlPoint.Y, 0, 0.3f);
            path1.LineTo(0, 0);
            path1.Close();

            var path2 = new Path();
            path2.MoveTo(0, 1);
            path2.LineTo(0.3f, 1);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.3f, 1), new PointF(1, 0.3f), 0.1f);
            path2.QuadTo(ctrlPoint.X, ctrlPoint.Y, 1, 0.3f);
            path2.LineTo(1, 0);
            path2.LineTo(0.7f, 0);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.7f, 0), new PointF(0, 0.7f), -0.1f);
            path2.QuadTo(ctrlPoint.X, ctrlPoint.Y, 0, 0.7f);
            path2.LineTo(0, 1);
            path2.Close();

            var path3 = new Path();
            path3.MoveTo(0, 0);
            path3.LineTo(0.6f, 0);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.6f, 0), new PointF(1, 0.4f), 0.1f);
            path3.QuadTo(ctrlPoint.X, ctrlPoint.Y, 1, 0.4f);
            path3.LineTo(1, 1);
            path3.LineTo(0.4f, 1);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.4f, 1), new PointF(0, 0.6f), -0.1f);
            path3.QuadTo(ctrlPoint.X, ctrlPoint.Y, 0, 0.6f);
            path3.LineTo(0, 0);
            path3.Close();

            var path4 = new Path();
            path4.MoveTo(0, 1);
            path4.LineTo(0.6f, 1);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.6f, 1), new PointF(1, 0.6f), 0.1f);
            path4.QuadTo(ctrlPoint.X, ctrlPoint.Y, 1, 0.6f);
            path4.LineTo(1, 0);
            path4.LineTo(0.4f, 0);
            ctrlPoint = CSGeometry.GetQuadControlPoint(new PointF(0.4f, 0), new PointF(0, 0.4f), -0.1f);
            path4.QuadTo(ctrlPoint.X, ctrlPoint.Y, 0, 0.4f);
            path4.LineTo(0, 1);
            path4.Close();

            // Each floss image is decoded from the app assets and its stream closed at once; the
            // bitmaps are kept until the shaders are no longer needed.
            var stream1 = (view.Context as Activity).Assets.Open("textures/FlossLeft.png");
            var bitmap1 = BitmapFactory.DecodeStream(stream1);
            var shader1 = new BitmapShader(bitmap1, Shader.TileMode.Clamp, Shader.TileMode.Clamp);
            stream1.Close();

            var stream2 = (view.Context as Activity).Assets.Open("textures/FlossRight.png");
            var bitmap2 = BitmapFactory.DecodeStream(stream2);
            var shader2 = new BitmapShader(bitmap2, Shader.TileMode.Clamp, Shader.TileMode.Clamp);
            stream2.Close();

            var bitmap = Bitmap.CreateBitmap(textureSize, textureSize, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            
            var paint = new Paint();
            paint.AntiAlias = true;
            paint.SetStyle(Paint.Style.Fill);

            var font = CSFont.fonts["glyphs"];
            
            var glyphPaint = new Paint();
            glyphPaint.AntiAlias = true;
            glyphPaint.SetTypeface(font.typeface);
            glyphPaint.TextSize = slice;
            glyphPaint.Color = Color.Black;
            
            var textBounds = new Android.Graphics.Rect();

            // Cell i sits at column i % 4, row i / 4. Cells 4 to 7 hold one band each (path1,
            // path2, path4, path3), cells 0 and 1 two crossing bands, cells 8 to 11 a half-size
            // wide band in one quarter with a full narrow band drawn over it, and cells 2 and 3 a
            // glyph.
            for (int i = 0; i < 12; i++)
            {
                var x = (i % 4) * slice;
                var y = i / 4 * slice;

                if (i == 1 || i == 6)
                {
                    var matrix = new Matrix();
                    // Scales the floss image to one cell; as the canvas is translated to the cell
                    // first, the image covers exactly that cell.
                    matrix.SetScale(slice / bitmap2.Width, slice / bitmap2.Height);
                    shader2.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path4);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice, slice);
                    path.Transform(matrix2);

                    paint.SetShader(shader2);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                if (i == 1 || i == 7)
                {
                    var matrix = new Matrix();
                    matrix.SetScale(slice / bitmap1.Width, slice / bitmap1.Height);
                    shader1.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path3);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice, slice);
                    path.Transform(matrix2);

                    paint.SetShader(shader1);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                if (i == 8 || i == 10)
                {
                    var matrix = new Matrix();
                    matrix.SetScale(slice / bitmap1.Width, slice / bitmap1.Height);
                    shader1.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path3);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice * 0.5f, slice * 0.5f);
                    path.Transform(matrix2);

                    // Half-size paths are moved into another quarter of the cell by half a slice;
                    // cell 8 keeps the top-left quarter.
                    if (i == 10)
                        path.Offset(slice * 0.5f, slice * 0.5f);

                    paint.SetShader(shader1);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                if (i == 9 || i == 11)
                {
                    var matrix = new Matrix();
                    matrix.SetScale(slice / bitmap2.Width, slice / bitmap2.Height);
                    shader2.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path4);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice * 0.5f, slice * 0.5f);
                    path.Transform(matrix2);

                    if (i == 9)
                        path.Offset(slice * 0.5f, 0);
                    if (i == 11)
                        path.Offset(0, slice * 0.5f);

                    paint.SetShader(shader2);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                if (i == 0 || i == 5 || i == 8 || i == 10)
                {
                    var matrix = new Matrix();
                    matrix.SetScale(slice / bitmap2.Width, slice / bitmap2.Height);
                    shader2.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path2);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice, slice);
                    path.Transform(matrix2);

                    paint.SetShader(shader2);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                if (i == 0 || i == 4 || i == 9 || i == 11)
                {
                    var matrix = new Matrix();
                    matrix.SetScale(slice / bitmap1.Width, slice / bitmap1.Height);
                    shader1.SetLocalMatrix(matrix);

                    canvas.Save();
                    canvas.Translate(x, y);

                    var path = new Path(path1);
                    var matrix2 = new Matrix();
                    matrix2.SetScale(slice, slice);
                    path.Transform(matrix2);

                    paint.SetShader(shader1);
                    canvas.DrawPath(path, paint);

                    canvas.Restore();
                }

                // Cell 2 fills its glyph with the first floss image and cell 3 draws plain black;
                // the shader has to be cleared for cell 3 because glyphPaint still holds the one
                // set for cell 2.
                if (i == 2 || i == 3)
                {
                    var letter = (i == 2) ? "\uE60F" : "\uE610";

                    glyphPaint.GetTextBounds(letter, 0, letter.Length, textBounds);

                    if (i == 2)
                    {
                        var matrix = new Matrix();
                        matrix.SetScale(slice / bitmap1.Width, slice / bitmap1.Height);
                        shader1.SetLocalMatrix(matrix);
                        glyphPaint.SetShader(shader1);
                    }
                    else
                        glyphPaint.SetShader(null);

                    canvas.Save();
                    canvas.Translate(x, y);

                    // Centres the glyph's bounds in the cell, then shifts by Left and Top to reach
                    // the baseline point.
                    var vx = slice * 0.5f - textBounds.Width() * 0.5f;
                    var vy = slice * 0.5f - textBounds.Height() * 0.5f;
                    canvas.DrawText(letter, vx - textBounds.Left, vy - textBounds.Top, glyphPaint);

                    canvas.Restore();
                }
            }

            paint.Dispose();
            glyphPaint.Dispose();
            textBounds.Dispose();
            shader1.Dispose();
            shader2.Dispose();
            bitmap1.Dispose();
            bitmap2.Dispose();

            LoadBitmapIntoTexture(bitmap, 3, true);

            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Renders the labels 0, 10, 20, ... up to the longer pattern side as rows of one white,
        /// right-aligned label each, and uploads them as texture 4 without mipmaps.
        /// </summary>
        private void PrepareRulerTexture()
        {
            var maxLength = (Pattern.Width > Pattern.Height) ? Pattern.Width : Pattern.Height;
            // Width 47 and height 120 give 120 / 10 + 1 = 13 labels, 0 to 120, which also covers
            // every multiple of 10 along the shorter side.
            rulerCount = maxLength / 10 + 1;

            var paint = new Paint();
            paint.Color = Color.White;
            paint.SetTypeface(CSFont.fonts["OpenSans"].typeface);
            paint.AntiAlias = true;
            paint.TextSize = rulerFontSize * view.DPIFactor;

            var textBounds = new Android.Graphics.Rect();
            paint.GetTextBounds("000000", 0, 6, textBounds);
            rulerSize = new System.Drawing.Size(textBounds.Width(), textBounds.Height());

            var bitmap = Bitmap.CreateBitmap(rulerSize.Width, rulerSize.Height * rulerCount, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            
            var labelBounds = new Android.Graphics.Rect();

            for (int i = 0; i < rulerCount; i++)
            {
                var text = (i * 10).ToString();
                paint.GetTextBounds(text, 0, text.Length, labelBounds);

                // Right-aligns each label in its row and puts the top of its glyph bounds at the
                // top of the row.
                var x = rulerSize.Width - labelBounds.Width();
                var y = i * rulerSize.Height;

                canvas.DrawText(text, x - labelBounds.Left, y - labelBounds.Top, paint);
            }

            labelBounds.Dispose();

            paint.Dispose();
            textBounds.Dispose();

            LoadBitmapIntoTexture(bitmap, 4, false);

            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Packs the digits 0 to 9 side by side at 14 dp into texture 5 and records each digit's
        /// horizontal UV span in cropOffsets, which DrawCrop uses to set out numbers.
        /// </summary>
        private void PrepareCropTexture()
        {
            var size = view.DPIFactor * 14f;
            var totalWidth = 0f;

            // Cleared first because surface creation can run more than once, and DrawCrop finds
            // digit d at index 2d of this list.
            cropOffsets.Clear();

            var paint = new Paint();
            paint.Color = Color.White;
            paint.SetTypeface(CSFont.fonts["OpenSans"].typeface);
            paint.AntiAlias = true;
            paint.TextSize = size;
            
            var textBounds = new Android.Graphics.Rect();

            // First pass only measures, since the bitmap width must be known before drawing.
            for (int i = 0; i <= 9; i++)
            {
                var text = i.ToString();
                paint.GetTextBounds(text, 0, text.Length, textBounds);
                totalWidth += textBounds.Width();
            }

            cropTextureSize = new System.Drawing.Size((int)totalWidth, (int)size);
            var bitmap = Bitmap.CreateBitmap(cropTextureSize.Width, cropTextureSize.Height, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            
            var x = 0f;
            for (int i = 0; i <= 9; i++)
            {
                var text = i.ToString();
                paint.GetTextBounds(text, 0, text.Length, textBounds);

                var tx = x;
                // Centres each digit vertically in the texture height; digits sit at x with no gap
                // between them.
                var ty = size / 2 - textBounds.Height() / 2f;
                canvas.DrawText(text, tx - textBounds.Left, ty - textBounds.Top, paint);

                // UV span of the digit: with a total of 150 px, a digit at 48 px that is 12 px
                // wide adds 0.32 and 0.08.
                cropOffsets.Add(x / totalWidth);
                cropOffsets.Add(textBounds.Width() / totalWidth);

                x += textBounds.Width();
            }

            paint.Dispose();
            textBounds.Dispose();

            LoadBitmapIntoTexture(bitmap, 5, false);

            canvas.Dispose();
            bitmap.Dispose();
        }

        /// <summary>
        /// Writes the view uniforms and option flags for one stitch-type program. The program must
        /// already be current, since GlUniform calls apply to the program in use.
        /// </summary>
        private void SetGlobalUniforms(int program, PointF offset, float factor)
        {
            // Passed as reciprocals, e.g. 1/1080 for a 1080 px wide surface.
            GLES20.GlUniform1f(uniformLocations[program]["screenWidth"], 1.0f / Screen.Width);
            GLES20.GlUniform1f(uniformLocations[program]["screenHeight"], 1.0f / Screen.Height);
            GLES20.GlUniform1f(uniformLocations[program]["offsetX"], offset.X);
            GLES20.GlUniform1f(uniformLocations[program]["offsetY"], offset.Y);
            GLES20.GlUniform1f(uniformLocations[program]["factor"], factor);
            GLES20.GlUniform1f(uniformLocations[program]["areaOffset"], AreaOffset);

            // The conditions here mirror those in FillUniformLocations; setting a uniform for a
            // program that never had it added there throws KeyNotFoundException, so both methods
            // must change together.
            if (program != threadStitchProgram)
            {
                GLES20.GlUniform4f(uniformLocations[program]["canvasColor"], CanvasRGB.R / 255f, CanvasRGB.G / 255f, CanvasRGB.B / 255f, 1.0f);

                float[] markerColor;

                // HatchingMarker 1 to 6 select green, cyan, yellow, red, blue and black; any other
                // value gives magenta.
                switch (Options.HatchingMarker)
                {
                    case 1:
                        markerColor = new float[] { 0, 1, 0, 1 };
                        break;
                    case 2:
                        markerColor = new float[] { 0, 1, 1, 1 };
                        break;
                    case 3:
                        markerColor = new float[] { 1, 1, 0, 1 };
                        break;
                    case 4:
                        markerColor = new float[] { 1, 0, 0, 1 };
                        break;
                    case 5:
                        markerColor = new float[] { 0, 0, 1, 1 };
                        break;
                    case 6:
                        markerColor = new float[] { 0, 0, 0, 1 };
                        break;
                    default:
                        markerColor = new float[] { 1, 0, 1, 1 };
                        break;
                }

                GLES20.GlUniform4f(uniformLocations[program]["markerColor"], markerColor[0], markerColor[1], markerColor[2], markerColor[3]);
            }

            if (program != threadStitchProgram && program != lineStitchProgram)
                GLES20.GlUniform1i(uniformLocations[program]["colorFill"], Options.ColorFill ? 1 : 0);

            if (program == stitchSymbolProgram || program == solidStitchProgram || program == threadStitchProgram)
            {
                GLES20.GlUniform1i(uniformLocations[program]["showFull"], Options.ShowFull ? 1 : 0);
                GLES20.GlUniform1i(uniformLocations[program]["showPetits"], Options.ShowPetits ? 1 : 0);
            }

            if (program == stitchSymbolProgram || program == shapeStitchProgram || program == threadStitchProgram)
            {
                GLES20.GlUniform1i(uniformLocations[program]["showHalf"], Options.ShowHalf ? 1 : 0);
                GLES20.GlUniform1i(uniformLocations[program]["showQuarter"], Options.ShowQuarter ? 1 : 0);
                GLES20.GlUniform1i(uniformLocations[program]["showThreeQuarter"], Options.ShowThreeQuarter ? 1 : 0);
                GLES20.GlUniform1i(uniformLocations[program]["showFrenchKnots"], Options.ShowFrenchKnots ? 1 : 0);
                GLES20.GlUniform1i(uniformLocations[program]["showBeads"], Options.ShowBeads ? 1 : 0);
            }
        }

        /// <summary>
        /// Looks up and stores the uniform locations that SetGlobalUniforms and the draw methods
        /// set for this program, choosing the names by comparing the id with the program fields.
        /// Dictionary.Add throws on a name already present, so each program is filled once per
        /// Clear in OnSurfaceCreated. A name the shader lacks gets -1, and GL ignores uniform calls
        /// at location -1.
        /// </summary>
        private void FillUniformLocations(int program)
        {
            if (!uniformLocations.ContainsKey(program))
                uniformLocations.Add(program, new Dictionary<string, int>());

            // common
            uniformLocations[program].Add("screenWidth", GLES20.GlGetUniformLocation(program, "screenWidth"));
            uniformLocations[program].Add("screenHeight", GLES20.GlGetUniformLocation(program, "screenHeight"));
            uniformLocations[program].Add("offsetX", GLES20.GlGetUniformLocation(program, "offsetX"));
            uniformLocations[program].Add("offsetY", GLES20.GlGetUniformLocation(program, "offsetY"));
            uniformLocations[program].Add("factor", GLES20.GlGetUniformLocation(program, "factor"));
            uniformLocations[program].Add("areaOffset", GLES20.GlGetUniformLocation(program, "areaOffset"));

            if (program != threadStitchProgram)
            {
                uniformLocations[program].Add("markerColor", GLES20.GlGetUniformLocation(program, "markerColor"));
                uniformLocations[program].Add("canvasColor", GLES20.GlGetUniformLocation(program, "canvasColor"));
            }

            if (program != threadStitchProgram && program != lineStitchProgram)
                uniformLocations[program].Add("colorFill", GLES20.GlGetUniformLocation(program, "colorFill"));

            if (program == stitchSymbolProgram || program == solidStitchProgram || program == threadStitchProgram)
            {
                uniformLocations[program].Add("showFull", GLES20.GlGetUniformLocation(program, "showFull"));
                uniformLocations[program].Add("showPetits", GLES20.GlGetUniformLocation(program, "showPetits"));
            }

            if (program == stitchSymbolProgram || program == shapeStitchProgram || program == threadStitchProgram)
            {
                uniformLocations[program].Add("showHalf", GLES20.GlGetUniformLocation(program, "showHalf"));
                uniformLocations[program].Add("showQuarter", GLES20.GlGetUniformLocation(program, "showQuarter"));
                uniformLocations[program].Add("showThreeQuarter", GLES20.GlGetUniformLocation(program, "showThreeQuarter"));
                uniformLocations[program].Add("showFrenchKnots", GLES20.GlGetUniformLocation(program, "showFrenchKnots"));
                uniformLocations[program].Add("showBeads", GLES20.GlGetUniformLocation(program, "showBeads"));
            }

            // shape-stitch
            if (program == shapeStitchProgram)
            {
                uniformLocations[program].Add("hatchingDisplay", GLES20.GlGetUniformLocation(program, "hatchingDisplay"));
                uniformLocations[program].Add("shapeTexture", GLES20.GlGetUniformLocation(program, "shapeTexture"));
                uniformLocations[program].Add("hatchTexture", GLES20.GlGetUniformLocation(program, "hatchTexture"));
            }

            // solid-stitch
            if (program == solidStitchProgram)
            {
                uniformLocations[program].Add("hatchingDisplay", GLES20.GlGetUniformLocation(program, "hatchingDisplay"));
                uniformLocations[program].Add("hatchTexture", GLES20.GlGetUniformLocation(program, "hatchTexture"));
            }

            // symbols-stitch
            if (program == stitchSymbolProgram)
            {
                uniformLocations[program].Add("hatchingDisplay", GLES20.GlGetUniformLocation(program, "hatchingDisplay"));
                uniformLocations[program].Add("colorSymbols", GLES20.GlGetUniformLocation(program, "colorSymbols"));
                uniformLocations[program].Add("symbolsTexture", GLES20.GlGetUniformLocation(program, "symbolsTexture"));
            }

            // thread-stitch
            if (program == threadStitchProgram)
                uniformLocations[program].Add("threadTexture", GLES20.GlGetUniformLocation(program, "threadTexture"));

            // line-stitch
            if (program == lineStitchProgram)
                uniformLocations[program].Add("hatchingDisplay", GLES20.GlGetUniformLocation(program, "hatchingDisplay"));
        }
        
        /// <summary>
        /// Uploads a bitmap into texture slot index with linear filtering and edge clamping, then
        /// leaves no texture bound.
        /// </summary>
        private void LoadBitmapIntoTexture(Bitmap bitmap, int index, bool generateMipmaps)
        {
            GLES20.GlBindTexture(GLES20.GlTexture2d, textures[index]);
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
            // The mipmapped textures are all power-of-two sized (512, 256, 512 and the symbols
            // resolution); the ruler and crop bitmaps have text-driven sizes and load without
            // mipmaps and with clamp-to-edge, which OpenGL ES 2.0 requires for non-power-of-two
            // textures.
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, generateMipmaps ? GLES20.GlLinearMipmapLinear : GLES20.GlLinear);
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureWrapS, GLES20.GlClampToEdge);
            GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureWrapT, GLES20.GlClampToEdge);
            
            // Level 0 is copied from the bitmap into GL, which is why callers dispose their
            // bitmaps right after this call.
            GLUtils.TexImage2D(GLES20.GlTexture2d, 0, bitmap, 0);
            if (generateMipmaps)
            {
                GLES20.GlHint(GLES20.GlGenerateMipmapHint, GLES20.GlNicest);
                // Builds the smaller levels from level 0; the minification filter set above then
                // blends between them.
                GLES20.GlGenerateMipmap(GLES20.GlTexture2d);
            }

            // Unbinding leaves unit state clean; every draw binds the texture it needs itself.
            GLES20.GlBindTexture(GLES20.GlTexture2d, 0);
        }

        /// <summary>
        /// Returns a new direct buffer holding a copy of data; a fresh one is allocated on every
        /// call.
        /// </summary>
        private ByteBuffer MakeBuffer(float[] data)
        {
            var buffer = ByteBuffer.AllocateDirect(data.Length * sizeof(float));
            // Native byte order so GL reads the floats as the platform stores them.
            buffer.Order(ByteOrder.NativeOrder());
            buffer.Position(0);

            var nativePointer = buffer.GetDirectBufferAddress();
            // Marshal.Copy writes straight into the buffer's memory without moving its position,
            // so it stays at 0 and GlBufferData reads from the start.
            Marshal.Copy(data, 0, nativePointer, data.Length);

            return buffer;
        }

        /// <summary>
        /// Reads shaders/&lt;name&gt;.glsl from the assets of MainActivity.CurrentInstance and
        /// compiles it as the given type. Returns -1 when the asset cannot be opened or read,
        /// otherwise the new shader name.
        /// </summary>
        private int CompileShader(string shaderName, int shaderType)
        {
            string program;
            try
            {
                using (IO.StreamReader sr = new IO.StreamReader(MainActivity.CurrentInstance.Assets.Open("shaders/" + shaderName + ".glsl")))
                    program = sr.ReadToEnd();
            }
            catch { return -1; }

            var shader = GLES20.GlCreateShader(shaderType);
            GLES20.GlShaderSource(shader, program);
            GLES20.GlCompileShader(shader);

            return shader;
        }

        /// <summary>
        /// OnDrawFrame calls this with All when the view has drifted; other callers can name one
        /// layer. Perform runs on whichever thread calls this method.
        /// </summary>
        public void UpdateVertices(FactoryTarget target = FactoryTarget.All)
        {
            if (target == FactoryTarget.All || target == FactoryTarget.Stitches)
                StitchFactory.Perform();

            if (target == FactoryTarget.All || target == FactoryTarget.Backstitch)
                BackstitchFactory.Perform();

            if (target == FactoryTarget.All || target == FactoryTarget.Nodes)
                NodeFactory.Perform();
        }

        #region IDisposable Support
        /// <summary>
        /// Releases the Java peer through the base class, then calls Abort on each of the three
        /// factories.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            StitchFactory.Abort();
            NodeFactory.Abort();
            BackstitchFactory.Abort();
        }
        #endregion

        /// <summary>
        /// Selects which factories UpdateVertices asks to Perform; All selects all three.
        /// </summary>
        public enum FactoryTarget
        {
            All, Stitches, Nodes, Backstitch
        }
    }
}

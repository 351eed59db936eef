/*
 * Runs a GPU stress test window and shows a live preview while the test runs. StartMode launches a
 * Direct3D render load on its own thread and, in Max mode, compute and copy loads as well. A 500
 * ms stat timer reads the latest sample published by a background sensor thread, updates the
 * readouts and charts, and stops the test on timeout, over-temperature, a lost device or a frame
 * stall. StopInternal then builds a result text with a verdict from GpuBurnInCore. The preview
 * uses the first source that works, in this order: display frames from GpuRender3D, a
 * SolarPreviewRenderer, then a WPF 3D solar system built from procedurally textured spheres and
 * rings. The static _open field keeps at most one window open at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SysInfoWpf.Services;
using static SysInfoWpf.Services.GpuBurnInCore;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;

namespace SysInfoWpf.Views
{
    // The burn-in works on its own classification of the video controllers.
    using GpuInfo = SysInfoWpf.Services.GpuBurnInCore.GpuInfo;

    public sealed partial class GpuBurnInWindow : Window
    {
        /// <summary>
        /// Offscreen preview renderer. It is null before StartCinematic, after DisposePreview and
        /// after a failed start, and CineTick falls back to the WPF scene whenever it is null.
        /// </summary>
        private SolarPreviewRenderer? _cine;
        /// <summary>
        /// Bitmap that ImgSolar shows for renderer frames. ShowStaticPreview sets it back to null
        /// so the next ShowFrame allocates a new one and switches Stretch back to Fill.
        /// </summary>
        private WriteableBitmap? _cineBmp;
        /// <summary>
        /// True while ImgSolar (static image or streamed frames) is shown instead of the 3D scene.
        /// OnRender skips scene animation while it is set, and StatTimer_Tick uses it to choose
        /// which frame count becomes the displayed FPS.
        /// </summary>
        private bool _cineOn;
        /// <summary>
        /// Frames pushed by ShowFrame since the start of the current stat second. StatTimer_Tick
        /// divides it by the elapsed time and resets it to zero.
        /// </summary>
        private int _shown;
        /// <summary>
        /// Mirrors whether CineTick is attached to CompositionTarget.Rendering, so HookCineTick
        /// adds and removes the handler at most once.
        /// </summary>
        private bool _tickHooked;
        /// <summary>
        /// Set once the WPF 3D scene has been built. Later GPU or mode changes rebuild the scene
        /// only when it is set.
        /// </summary>
        private bool _wpfScene;
        /// <summary>
        /// Keeps StartCinematic from adding a new SizeChanged handler to the host each time the
        /// renderer is restarted after a test.
        /// </summary>
        private bool _sizeHooked;
        /// <summary>
        /// Y-axis rotation of the asteroid belt annulus, advanced by UpdateSolar at 4 degrees per
        /// second.
        /// </summary>
        private AxisAngleRotation3D? _beltRot;
        /// <summary>
        /// Glow ellipse drawn behind the 3D sun; sized by FitCamera, pulsed by UpdateSolar, and
        /// hidden together with the scene by SetCineVisible.
        /// </summary>
        private Ellipse? _corona;
        /// <summary>
        /// Star field canvas placed behind View3D in the host grid; created once by
        /// EnsureSceneDecor.
        /// </summary>
        private Canvas? _stars;
        /// <summary>
        /// Makes EnsureSceneDecor run once per window, so repeated RebuildScene calls do not stack
        /// lights, stars or coronas.
        /// </summary>
        private bool _sceneDecorDone;

        /// <summary>
        /// Builds the WPF scene on the first call only; the CineTick fallback paths call it every
        /// frame without rebuilding.
        /// </summary>
        private void EnableWpfScene()
        {
            if (_wpfScene) return;
            _wpfScene = true;
            RebuildScene();
        }

        /// <summary>
        /// Shows a packaged image as the idle preview. OnLoad caching decodes the image
        /// immediately, and Freeze makes it immutable, so the bitmap is usable without keeping the
        /// stream open. A load failure is only logged, and the scene stays as it was.
        /// </summary>
        private void ShowStaticPreview()
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/EVVOVO;component/Assets/GpuPreview.jpg");
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                ImgSolar.Stretch = Stretch.UniformToFill;
                ImgSolar.Source = bmp;
                // Clearing the frame bitmap forces ShowFrame to allocate a new one and restore
                // Stretch.Fill when renderer frames arrive, instead of writing into a bitmap that
                // is no longer the image source.
                _cineBmp = null;
                SetCineVisible(true);
            }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.StaticPreview", ex); }
        }

        /// <summary>
        /// Creates the preview renderer once and sizes it to the preview host in device pixels. A
        /// second call while a renderer exists does nothing.
        /// </summary>
        private void StartCinematic()
        {
            if (_cine != null) return;
            try
            {
                _cine = new SolarPreviewRenderer();
                // The handler is attached to the View3D parent because ImgSolar and the 3D scene
                // share that host. It stays attached for the window lifetime and only resizes
                // whatever _cine is current at that moment.
                if (!_sizeHooked && View3D.Parent is FrameworkElement host)
                {
                    _sizeHooked = true;
                    host.SizeChanged += (_, _) => UpdateCineSize();
                }
                UpdateCineSize();
            }
            catch (Exception ex)
            {
                // On failure _cine is reset to null, so OnTestStarted sees no renderer and
                // switches to the WPF scene.
                Diag.Silent("GpuBurnIn.StartCinematic", ex);
                _cine = null;
            }
        }

        /// <summary>
        /// Unhooks the per-frame tick before disposing, so CineTick never runs against a renderer
        /// that is being torn down.
        /// </summary>
        private void StopCinematic()
        {
            HookCineTick(false);
            DisposePreview();
        }

        /// <summary>
        /// Returns early when the requested state equals the current one, so += and -= stay
        /// balanced: two calls with true still leave exactly one subscription.
        /// </summary>
        private void HookCineTick(bool on)
        {
            if (on == _tickHooked) return;
            _tickHooked = on;
            if (on) CompositionTarget.Rendering += CineTick;
            else CompositionTarget.Rendering -= CineTick;
        }

        /// <summary>
        /// Order matters. The renderer is tried first, the WPF scene is built only when it failed,
        /// and the tick is hooked last so its first call already sees the final _cine.
        /// </summary>
        private void OnTestStarted()
        {
            StartCinematic();
            if (_cine == null) EnableWpfScene();
            HookCineTick(true);
        }

        private void OnTestStopped() => StopCinematic();

        /// <summary>
        /// Disposes the renderer, logging any exception, and always clears the field, even when
        /// Dispose throws.
        /// </summary>
        private void DisposePreview()
        {
            try { _cine?.Dispose(); }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.StopCinematic", ex); }
            _cine = null;
        }

        /// <summary>
        /// Host size converted to device pixels with the window DPI. Example: a 1000×400 DIP host
        /// at 150 % scaling gives 1500×600. Before layout, or when the host is missing or under 10
        /// DIPs wide, it returns a 1280×460 default.
        /// </summary>
        private (int w, int h) PreviewPixelSize()
        {
            if (View3D.Parent is not FrameworkElement host || host.ActualWidth < 10) return (1280, 460);
            var dpi = VisualTreeHelper.GetDpi(this);
            return ((int)(host.ActualWidth * dpi.DpiScaleX), (int)(host.ActualHeight * dpi.DpiScaleY));
        }

        private void UpdateCineSize()
        {
            var (w, h) = PreviewPixelSize();
            _cine?.SetSize(w, h);
        }

        /// <summary>
        /// Per-frame preview pump. It prefers GpuRender3D display frames while the test is running
        /// and smooth, then the SolarPreviewRenderer, and otherwise switches to the WPF scene and
        /// unhooks itself once no test is running.
        /// </summary>
        private void CineTick(object? sender, EventArgs e)
        {
            // WPF raises Rendering rarely or not at all while minimized; skipping here avoids
            // requesting frames nobody sees.
            if (WindowState == WindowState.Minimized) return;
            // Display frames come straight from the stress renderer only while it runs on a device
            // that does not share the display and its FPS passes the LoadSmoothEnough hysteresis;
            // otherwise this falls through to the preview renderer.
            if (_running && GpuRender3D.Active && !GpuRender3D.SharesDisplay && LoadSmoothEnough())
            {
                GpuRender3D.RequestDisplayFrame();
                GpuRender3D.TryUseDisplayFrame(ShowFrame);
                return;
            }
            // Local copy, so a DisposePreview triggered elsewhere during this tick cannot null the
            // reference between the checks below.
            var cine = _cine;
            if (cine == null)
            {
                EnableWpfScene();
                if (!_running) HookCineTick(false);
                return;
            }
            // A non-empty Error means the renderer failed. It is dropped, the image panel is
            // hidden and the WPF scene takes over, so the preview keeps moving.
            if (cine.Error.Length > 0)
            {
                DisposePreview();
                if (_cineOn) SetCineVisible(false);
                EnableWpfScene();
                if (!_running) HookCineTick(false);
                return;
            }
            // With no test running the tick removes itself; the next OnTestStarted hooks it again.
            if (!_running) { HookCineTick(false); return; }
            cine.Busy = _running;
            // Frames are requested and taken in separate steps. TryUseLatest hands over only a
            // frame that is ready, so a tick may show nothing while the renderer is still working.
            cine.RequestFrame();
            cine.TryUseLatest(ShowFrame);
        }

        /// <summary>
        /// Hysteresis on the stress renderer FPS: display frames are turned off below 35 FPS and
        /// back on only at 45 or more, so values in between keep the previous state. Example: 40
        /// FPS keeps showing frames if they were on, and keeps them off if they were off. A zero or
        /// negative reading (no measurement yet) also keeps the previous state, which starts as
        /// true.
        /// </summary>
        private bool LoadSmoothEnough()
        {
            double fps = GpuRender3D.GetSnapshot().CurrentFps;
            if (fps <= 0) return _showLoad;
            if (_showLoad && fps < 35) _showLoad = false;
            else if (!_showLoad && fps >= 45) _showLoad = true;
            return _showLoad;
        }

        /// <summary>
        /// Receives a packed Bgr32 frame of w×h pixels. The WriteableBitmap is reallocated only
        /// when the size changes, and the image is shown on the first frame after a switch.
        /// </summary>
        private void ShowFrame(byte[] px, int w, int h)
        {
            if (_cineBmp is null || _cineBmp.PixelWidth != w || _cineBmp.PixelHeight != h)
            {
                _cineBmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                ImgSolar.Stretch = Stretch.Fill;
                ImgSolar.Source = _cineBmp;
            }
            // The stride is w*4 because Bgr32 uses four bytes per pixel and the buffer is expected
            // to have no row padding.
            _cineBmp.WritePixels(new Int32Rect(0, 0, w, h), px, w * 4, 0);
            _shown++;
            if (!_cineOn) SetCineVisible(true);
        }

        /// <summary>
        /// ImgSolar and the 3D scene are mutually exclusive. The corona, stars and the heavy-effect
        /// checkbox follow the scene, because the blur from ApplyHeavyEffect is applied only to
        /// View3D.
        /// </summary>
        private void SetCineVisible(bool on)
        {
            _cineOn = on;
            ImgSolar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            var scene = on ? Visibility.Collapsed : Visibility.Visible;
            View3D.Visibility = scene;
            if (_corona != null) _corona.Visibility = scene;
            if (_stars != null) _stars.Visibility = scene;
            ChkHeavyEffect.Visibility = scene;
        }

        /// <summary>
        /// Sun radius in scene units; FitCamera also uses it to size the corona from the sun's
        /// projected width.
        /// </summary>
        private const double SunR = 0.7;
        private const double MaxOrbit = 7.0;
        /// <summary>
        /// Camera pitch in degrees. FitCamera adds the scene's own X tilt (_rotX) to it when
        /// computing the fitting distance.
        /// </summary>
        private const double CamElevDeg = 12.0;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Textures shared by every window instance, keyed only by name. A key that is already
        /// cached returns the first brush, whatever size or color function is passed later.
        /// </summary>
        private static readonly Dictionary<string, ImageBrush> TexCache = new();
        /// <summary>
        /// Crater centers and sizes per seed, generated by Craters on first use and reused for
        /// every texel afterwards.
        /// </summary>
        private static readonly Dictionary<int, (Vector3D pos, double size)[]> CraterSets = new();
        /// <summary>
        /// Band palettes that BandColor cycles through by latitude; neighbouring entries are
        /// blended.
        /// </summary>
        private static readonly Color[] JupiterBands =
        {
            Color.FromRgb(230, 204, 164), Color.FromRgb(168, 112, 68), Color.FromRgb(244, 230, 204),
            Color.FromRgb(148, 90, 54), Color.FromRgb(216, 180, 138)
        };
        private static readonly Color[] SaturnBands =
        {
            Color.FromRgb(232, 214, 168), Color.FromRgb(207, 178, 124), Color.FromRgb(243, 230, 196),
            Color.FromRgb(192, 158, 106)
        };
        private static readonly Color[] NeptuneBands =
        {
            Color.FromRgb(42, 80, 200), Color.FromRgb(60, 108, 232), Color.FromRgb(32, 64, 168),
            Color.FromRgb(72, 124, 240)
        };

        /// <summary>
        /// Quick uses a fixed 60 s and a fixed workload. BurnIn uses the chosen duration and 1.5×
        /// supersampling. Max adds 2× supersampling, a one-step tier bump, a compute load and an
        /// optional copy load.
        /// </summary>
        private enum Mode
        {
            Quick,
            BurnIn,
            Max
        }

        /// <summary>
        /// Animation state for one orbiting object. UpdateSolar writes the rotation angles each
        /// frame, and BodyTransform wires these same rotation objects into every layer of the body.
        /// </summary>
        private sealed class Body
        {
            /// <summary>
            /// Orbit period in the same units as t in UpdateSolar (seconds of rendering time), so
            /// the body moves 360/Period degrees per second.
            /// </summary>
            public double Period;
            /// <summary>
            /// Starting orbit angle in radians; UpdateSolar converts it with the factor 57.3, about
            /// degrees per radian.
            /// </summary>
            public double Phase;
            public AxisAngleRotation3D OrbitRot = null!;
            /// <summary>
            /// Orbit radius stored as an X offset. A radius of zero means no orbit line is drawn.
            /// </summary>
            public TranslateTransform3D Offset = null!;
            /// <summary>
            /// A moon's parent. The parent's offset and orbit rotation are appended after the
            /// moon's own, so the moon follows the planet.
            /// </summary>
            public Body? Parent;
            public readonly List<(AxisAngleRotation3D rot, double period)> Spins = new();
            /// <summary>
            /// Y rotations that cancel the orbit rotation for tilted layers, so a tilted axis keeps
            /// a fixed direction in the scene as the body orbits.
            /// </summary>
            public readonly List<AxisAngleRotation3D> Counters = new();
        }

        /// <summary>
        /// Rebuilds the whole solar system model inside a new group that shares the _rot view
        /// transform. Opaque layers go straight into the group; transparent layers, rings, the belt
        /// and orbit lines are collected in _late and appended at the end. Errors are shown in the
        /// status text instead of being thrown.
        /// </summary>
        private void RebuildScene()
        {
            try
            {
                // The old group is removed and the body and late lists cleared first, so
                // UpdateSolar no longer animates models that are no longer in the scene.
                if (_torusGroup != null) SceneGroup.Children.Remove(_torusGroup);
                _bodies.Clear();
                _late.Clear();
                EnsureSceneDecor();
                _torusGroup = new Model3DGroup { Transform = _rot };
                // Sphere segment count taken from the load scale: TorusU/2*2 rounds down to an
                // even number, then the result is clamped to 32..96. Example: TorusU 75 gives 74,
                // and TorusU 20 gives 32.
                _seg = Math.Max(32, Math.Min(96, _scale.TorusU / 2 * 2));
                int seg = _seg;

                // The sun sits at the origin with zero radius; its period of 1 only turns a zero
                // offset, so it stays put.
                var sun = AddBody(0, 1, 0, null);
                AddLayer(sun, SunR, Glowing(TextureBrush("sun", 512, 256, SunColor)), 40, 0, false, seg + 16);
                // The flare shell is transparent and slightly larger than the sun, so it goes into
                // _late and draws over the opaque sun.
                AddLayer(sun, 0.7245, Emissive(TextureBrush("sunflare", 512, 256, SunFlareColor)), -26, 0, true, seg + 16);

                var mercury = AddBody(1.35, 6, 0.3, null);
                AddLayer(mercury, 0.11, Diffuse(TextureBrush("mercury", 256, 128, MercuryColor)), 20, 2, false, seg);

                var venus = AddBody(1.8, 9, 2.1, null);
                AddLayer(venus, 0.19, Diffuse(TextureBrush("venus", 256, 128, VenusColor)), -40, 3, false, seg);
                AddLayer(venus, 0.2033, Emissive(new SolidColorBrush(Color.FromArgb(44, 255, 216, 144))), 0, 0, true, seg);

                var earth = AddBody(2.3, 12, 4, null);
                var earthMat = new MaterialGroup();
                earthMat.Children.Add(Diffuse(TextureBrush("earth", 512, 256, EarthColor)));
                earthMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(112, 136, 168)), 40));
                // Earth layers share a 23.4 degree tilt, so clouds and surface spin about the same
                // axis at different rates.
                AddLayer(earth, 0.2, earthMat, 5, 23.4, false, seg);
                AddLayer(earth, 0.205, Diffuse(TextureBrush("clouds", 512, 256, CloudColor)), 3.6, 23.4, true, seg);
                AddLayer(earth, 0.218, Emissive(new SolidColorBrush(Color.FromArgb(52, 74, 156, 255))), 0, 0, true, seg);

                // The moon's orbit is relative to Earth; BodyTransform appends Earth's offset and
                // orbit after the moon's own.
                var moon = AddBody(0.36, 3, 1, earth);
                AddLayer(moon, 0.05, Diffuse(TextureBrush("moon", 256, 128, MoonColor)), 3, 0, false, Math.Max(16, seg / 2));

                var mars = AddBody(2.8, 16, 1.2, null);
                AddLayer(mars, 0.14, Diffuse(TextureBrush("mars", 256, 128, MarsColor)), 5.2, 25, false, seg);
                AddLayer(mars, 0.147, Emissive(new SolidColorBrush(Color.FromArgb(30, 255, 154, 112))), 0, 0, true, seg);

                _beltRot = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                // Raw mode passes texel (u, v) directly instead of a sphere direction, because the
                // belt texture is mapped onto a flat annulus.
                var beltMat = Diffuse(TextureBrush("belt", 2048, 48, (u, v, _) => BeltColor(u, v), true));
                // The belt gets a BackMaterial so it stays visible from below as the view tilts,
                // and it is transparent, so it goes into _late.
                _late.Add(new GeometryModel3D(Annulus(3.15, 3.55, 192), beltMat)
                {
                    BackMaterial = beltMat,
                    Transform = new RotateTransform3D(_beltRot)
                });

                var jupiter = AddBody(4.1, 24, 5.3, null);
                var jupiterMat = new MaterialGroup();
                jupiterMat.Children.Add(Diffuse(TextureBrush("jupiter", 512, 256, JupiterColor)));
                jupiterMat.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(48, 42, 36)), 12));
                AddLayer(jupiter, 0.46, jupiterMat, 2.4, 3, false, seg + 16);
                // Four small moons around Jupiter. Radius, period and phase grow with the index: i
                // = 2 gives orbit 0.9, period 1.6+2×1.3 = 4.2 and phase 3.4 rad.
                double[] moonOrbits = { 0.62, 0.74, 0.9, 1.08 };
                Color[] moonColors =
                {
                    Color.FromRgb(232, 200, 90), Color.FromRgb(216, 204, 184),
                    Color.FromRgb(154, 144, 132), Color.FromRgb(110, 102, 94)
                };
                for (int i = 0; i < 4; i++)
                {
                    var m = AddBody(moonOrbits[i], 1.6 + i * 1.3, i * 1.7, jupiter);
                    AddLayer(m, 0.03 + 0.004 * i, Diffuse(new SolidColorBrush(moonColors[i])), 0, 0, false, 16);
                }

                var saturn = AddBody(5.25, 32, 0.7, null);
                AddLayer(saturn, 0.38, Diffuse(TextureBrush("saturn", 512, 256, SaturnColor)), 2.6, 26.7, false, seg + 16);
                // A 4×256 raw texture: v runs from inner to outer edge, and only v matters to
                // SaturnRingColor. The ring shares the planet tilt so it stays in the equatorial
                // plane.
                AddRing(saturn, 0.4712, 0.874, TextureBrush("saturnring", 4, 256, (_, v, _) => SaturnRingColor(v), true), 26.7);

                var uranus = AddBody(6.15, 40, 3.3, null);
                AddLayer(uranus, 0.26, Diffuse(TextureBrush("uranus", 256, 128, UranusColor)), -3.5, 97.8, false, seg);
                AddLayer(uranus, 0.2756, Emissive(new SolidColorBrush(Color.FromArgb(38, 156, 240, 240))), 0, 0, true, seg);
                // Uranus ring and body share the 97.8 degree tilt, so the ring stands almost
                // upright in the scene.
                AddRing(uranus, 0.403, 0.455, TextureBrush("uranusring", 4, 64, (_, v, _) => UranusRingColor(v), true), 97.8);

                var neptune = AddBody(6.75, 48, 2.4, null);
                AddLayer(neptune, 0.25, Diffuse(TextureBrush("neptune", 256, 128, NeptuneColor)), 3.2, 28, false, seg);
                AddLayer(neptune, 0.265, Emissive(new SolidColorBrush(Color.FromArgb(42, 64, 124, 255))), 0, 0, true, seg);

                // One thin orbit annulus per top-level body with a positive radius. This skips the
                // sun (radius 0) and all moons (they have a parent).
                foreach (var b in _bodies)
                {
                    if (b.Parent != null || b.Offset.OffsetX <= 0) continue;
                    double r = b.Offset.OffsetX;
                    var orbitMat = Emissive(new SolidColorBrush(Color.FromArgb(56, 159, 180, 216)));
                    // Insert at 0 puts orbit lines before the other transparent models. WPF 3D
                    // draws children in order, so alpha blending only shows what was drawn before
                    // it.
                    _late.Insert(0, new GeometryModel3D(Annulus(r - 0.01, r + 0.01, 160), orbitMat) { BackMaterial = orbitMat });
                }
                // Late models are appended after every opaque layer for the same reason, so
                // transparent surfaces blend over finished geometry.
                foreach (var model in _late) _torusGroup.Children.Add(model);
                SceneGroup.Children.Add(_torusGroup);
                // Places every body at time 0 before the first frame, so nothing flashes at its
                // origin.
                UpdateSolar(0);
                FitCamera();
                ApplyHeavyEffect();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = L("Lỗi dựng scene 3D: ", "Could not build the 3D scene: ") + Diag.UserReason(ex);
            }
        }

        /// <summary>
        /// Frozen diffuse material; freezing lets WPF share it across models without change
        /// tracking.
        /// </summary>
        private static Material Diffuse(Brush b)
        {
            var m = new DiffuseMaterial(b);
            m.Freeze();
            return m;
        }

        /// <summary>
        /// A black diffuse base means scene lights add nothing, and the emissive brush alone gives
        /// the color, so the sun stays equally bright from every side.
        /// </summary>
        private static Material Glowing(Brush b)
        {
            var g = new MaterialGroup();
            g.Children.Add(new DiffuseMaterial(WpfBrushes.Black));
            g.Children.Add(new EmissiveMaterial(b));
            g.Freeze();
            return g;
        }

        private static Material Emissive(Brush b)
        {
            var m = new EmissiveMaterial(b);
            m.Freeze();
            return m;
        }

        /// <summary>
        /// Registers a body with its orbit rotation and offset objects; UpdateSolar animates every
        /// body in _bodies.
        /// </summary>
        private Body AddBody(double orbit, double period, double phase, Body? parent)
        {
            var b = new Body
            {
                Period = period,
                Phase = phase,
                Parent = parent,
                OrbitRot = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0),
                Offset = new TranslateTransform3D(orbit, 0, 0)
            };
            _bodies.Add(b);
            return b;
        }

        /// <summary>
        /// Transform3DGroup applies children in order: spin, tilt, counter rotation, orbit offset,
        /// orbit rotation, then the parent's offset and orbit. Because the counter turns by -angle
        /// before the offset and the orbit turns by +angle after it, the net orientation stays
        /// fixed while the position circles.
        /// </summary>
        private static Transform3DGroup BodyTransform(Body b, AxisAngleRotation3D? spin, double tiltDeg)
        {
            var g = new Transform3DGroup();
            if (spin != null) g.Children.Add(new RotateTransform3D(spin));
            if (tiltDeg != 0)
            {
                g.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), tiltDeg)));
                var counter = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                b.Counters.Add(counter);
                g.Children.Add(new RotateTransform3D(counter));
            }
            g.Children.Add(b.Offset);
            g.Children.Add(new RotateTransform3D(b.OrbitRot));
            if (b.Parent != null)
            {
                g.Children.Add(b.Parent.Offset);
                g.Children.Add(new RotateTransform3D(b.Parent.OrbitRot));
            }
            return g;
        }

        /// <summary>
        /// A spinPeriod of 0 gives a layer without spin. A tiltDeg of 0 gives one without tilt or
        /// counter rotation. Transparent layers are deferred to _late so they draw after opaque
        /// ones.
        /// </summary>
        private void AddLayer(Body b, double radius, Material mat, double spinPeriod, double tiltDeg, bool transparent, int seg)
        {
            AxisAngleRotation3D? spin = null;
            if (spinPeriod != 0)
            {
                spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                b.Spins.Add((spin, spinPeriod));
            }
            // Latitude segments are half the longitude segments, so the quads stay roughly square
            // on a sphere.
            var model = new GeometryModel3D(Sphere(radius, seg, seg / 2), mat)
            {
                Transform = BodyTransform(b, spin, tiltDeg)
            };
            if (transparent) _late.Add(model);
            else _torusGroup!.Children.Add(model);
        }

        /// <summary>
        /// Rings use the planet's body transform without spin; the flat annulus is textured by v
        /// from inner to outer radius.
        /// </summary>
        private void AddRing(Body planet, double inner, double outer, Brush brush, double tiltDeg)
        {
            var mat = Diffuse(brush);
            _late.Add(new GeometryModel3D(Annulus(inner, outer, 128), mat)
            {
                BackMaterial = mat,
                Transform = BodyTransform(planet, null, tiltDeg)
            });
        }

        /// <summary>
        /// Sets every animated angle from a time t in seconds. Example: Earth with phase 4 and
        /// period 12 at t = 3 gives (229.2 + 90) % 360 = 319.2 degrees.
        /// </summary>
        private void UpdateSolar(double t)
        {
            foreach (var b in _bodies)
            {
                b.OrbitRot.Angle = (b.Phase * 57.3 + t * 360 / b.Period) % 360;
                // Spin uses the layer's own period. The % 360 keeps the angle small for long runs;
                // rotation angles repeat every 360 degrees anyway.
                foreach (var (rot, period) in b.Spins) rot.Angle = t * 360 / period % 360;
                // Counter angles mirror the orbit angle, which keeps tilted axes fixed in the
                // scene, as set up in BodyTransform.
                foreach (var c in b.Counters) c.Angle = -b.OrbitRot.Angle;
            }
            if (_beltRot != null) _beltRot.Angle = t * 4 % 360;
            if (_corona != null)
            {
                // Two sine terms give an irregular pulse. The scale stays within 1 ± 0.09, and the
                // opacity stays between 0.65 and 0.95.
                double pulse = 1 + 0.06 * Math.Sin(t * 2.1) + 0.03 * Math.Sin(t * 5.3);
                _corona.RenderTransform = new ScaleTransform(pulse, pulse);
                _corona.Opacity = 0.8 + 0.15 * Math.Sin(t * 1.7);
            }
        }

        /// <summary>
        /// Moves the camera back along its pitch until a disk of radius 7.35 fits with a 6 %
        /// margin. One distance is worked out for the vertical fit and one for the horizontal fit,
        /// and the larger is used. It also resizes the corona to three times the sun's projected
        /// diameter.
        /// </summary>
        private void FitCamera()
        {
            if (View3D.Camera is not PerspectiveCamera cam) return;
            double w = View3D.ActualWidth, h = View3D.ActualHeight;
            // Before layout, View3D reports a size near zero, so a 1400×520 default keeps the
            // distance finite.
            if (w < 50 || h < 50) { w = 1400; h = 520; }
            // PerspectiveCamera.FieldOfView is the horizontal angle in degrees; dividing by 360
            // and multiplying by pi gives the half angle in radians. tanV is scaled by the
            // height-to-width ratio.
            double tanH = Math.Tan(cam.FieldOfView * Math.PI / 360);
            double tanV = tanH * h / w;
            // The effective elevation adds the scene's X tilt from _rotX to the camera pitch,
            // because both tilt the disk as seen by the camera.
            double elev = (CamElevDeg + _rotX.Angle) * Math.PI / 180;
            double extent = 7.35;
            double margin = 0.94;
            double distV = extent * Math.Cos(elev) + extent * Math.Sin(elev) / (tanV * margin);
            double distH = Math.Sqrt(Math.Pow(extent / (tanH * margin), 2) + Math.Pow(extent * Math.Cos(elev), 2));
            double dist = Math.Max(distV, distH);
            double pitch = CamElevDeg * Math.PI / 180;
            // Only CamElevDeg positions the camera; the _rotX part is already applied to the
            // models through _rot.
            cam.Position = new Point3D(0, dist * Math.Sin(pitch), dist * Math.Cos(pitch));
            cam.LookDirection = new Vector3D(0, -dist * Math.Sin(pitch), -dist * Math.Cos(pitch));
            cam.NearPlaneDistance = 0.5;
            // The far plane at three times the distance keeps the far side of the system in view.
            cam.FarPlaneDistance = dist * 3;
            if (_corona != null)
            {
                // Projected sun radius in pixels at this distance; the corona diameter is three
                // times the sun diameter, at least 60 px.
                double sunPx = SunR / (dist * tanH) * (w / 2);
                _corona.Width = _corona.Height = Math.Max(60, sunPx * 2 * 3);
            }
        }

        /// <summary>
        /// One-time scene decoration: lights from XAML are replaced, and a star canvas and corona
        /// ellipse are inserted behind View3D when its parent is a Grid.
        /// </summary>
        private void EnsureSceneDecor()
        {
            if (_sceneDecorDone) return;
            _sceneDecorDone = true;
            // The loop walks backwards so RemoveAt does not shift indices it has yet to visit.
            for (int i = SceneGroup.Children.Count - 1; i >= 0; i--)
                if (SceneGroup.Children[i] is Light) SceneGroup.Children.RemoveAt(i);
            // Insert order gives ambient at 0, point light at 1 and directional at 2, because the
            // later Insert(1) pushes the directional light down one slot.
            SceneGroup.Children.Insert(0, new AmbientLight(Color.FromRgb(68, 72, 86)));
            SceneGroup.Children.Insert(1, new DirectionalLight(Color.FromRgb(56, 58, 68), new Vector3D(0, -0.35, -1)));
            // A point light at the origin makes the sun the light source for the planets, with the
            // ambient and directional lights as fill.
            SceneGroup.Children.Insert(1, new PointLight(Color.FromRgb(255, 242, 216), new Point3D(0, 0, 0)) { Range = 100 });
            View3D.SizeChanged += (_, _) => FitCamera();

            // Stars and corona are skipped when the host is not a Grid, because they rely on
            // overlaying children in the same cell.
            if (View3D.Parent is not Grid host) return;

            var stars = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            _stars = stars;
            // Fixed seed 7, so the star field is identical in every build and every window.
            var rnd = new Random(7);
            for (int i = 0; i < 220; i++)
            {
                // Separate random draws: about 10 % of stars are large, about half of the rest are
                // medium, and the remainder are small.
                double size = rnd.NextDouble() < 0.1 ? 2.2 : rnd.NextDouble() < 0.5 ? 1.4 : 1.0;
                byte alpha = (byte)(70 + rnd.Next(170));
                Color c = rnd.NextDouble() < 0.2 ? Color.FromArgb(alpha, 200, 216, 255)
                    : rnd.NextDouble() < 0.15 ? Color.FromArgb(alpha, 255, 224, 184)
                    : Color.FromArgb(alpha, 255, 255, 255);
                var star = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(c),
                    Tag = new Point(rnd.NextDouble(), rnd.NextDouble())
                };
                stars.Children.Add(star);
            }
            stars.SizeChanged += (_, a) =>
            {
                foreach (Ellipse star in stars.Children)
                {
                    var p = (Point)star.Tag;
                    Canvas.SetLeft(star, p.X * a.NewSize.Width);
                    Canvas.SetTop(star, p.Y * a.NewSize.Height);
                }
            };

            _corona = new Ellipse
            {
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var glow = new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(200, 255, 192, 72), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(128, 255, 120, 24), 0.3));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(40, 255, 72, 8), 0.6));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 48, 0), 1));
            glow.Freeze();
            _corona.Fill = glow;
            _corona.Width = _corona.Height = 200;

            // Both are inserted at View3D's index, stars last, giving the order stars, corona,
            // View3D. Later children draw on top, so the scene covers the corona, which covers the
            // stars.
            int idx = host.Children.IndexOf(View3D);
            host.Children.Insert(idx, _corona);
            host.Children.Insert(idx, stars);
        }

        /// <summary>
        /// UV sphere with (lonSegs+1)×(latSegs+1) vertices; the seam column is duplicated so
        /// texture u can run from 1 to 0 without wrapping. Example: 48×24 gives 1225 vertices and
        /// 2304 triangles. The unit direction serves as the normal.
        /// </summary>
        private static MeshGeometry3D Sphere(double r, int lonSegs, int latSegs)
        {
            var mesh = new MeshGeometry3D();
            int count = (lonSegs + 1) * (latSegs + 1);
            var pos = new Point3DCollection(count);
            var normals = new Vector3DCollection(count);
            var uv = new PointCollection(count);
            for (int lat = 0; lat <= latSegs; lat++)
            {
                double theta = Math.PI * lat / latSegs;
                for (int lon = 0; lon <= lonSegs; lon++)
                {
                    double phi = 2 * Math.PI * lon / lonSegs;
                    var n = new Vector3D(Math.Sin(theta) * Math.Cos(phi), Math.Cos(theta), Math.Sin(theta) * Math.Sin(phi));
                    pos.Add(new Point3D(n.X * r, n.Y * r, n.Z * r));
                    normals.Add(n);
                    // u = 1 − lon/lonSegs matches TextureBrush, which samples phi = 2π(1 − x/w),
                    // so each texel lands at the 3D point its color was computed for.
                    uv.Add(new Point(1 - (double)lon / lonSegs, (double)lat / latSegs));
                }
            }
            var idx = new Int32Collection(lonSegs * latSegs * 6);
            for (int lat = 0; lat < latSegs; lat++)
            {
                for (int lon = 0; lon < lonSegs; lon++)
                {
                    // a is a vertex on the current latitude row and b the same longitude on the
                    // next row; each quad becomes two triangles wound the same way.
                    int a = lat * (lonSegs + 1) + lon;
                    int b = a + lonSegs + 1;
                    idx.Add(a); idx.Add(a + 1); idx.Add(b);
                    idx.Add(a + 1); idx.Add(b + 1); idx.Add(b);
                }
            }
            mesh.Positions = pos;
            mesh.Normals = normals;
            mesh.TextureCoordinates = uv;
            mesh.TriangleIndices = idx;
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Flat ring in the XZ plane with 2×(segs+1) vertices: each step adds an inner point (v =
        /// 0) and an outer point (v = 1) at u = i/segs. The last pair repeats the first position,
        /// so the texture closes without a seam.
        /// </summary>
        private static MeshGeometry3D Annulus(double inner, double outer, int segs)
        {
            var mesh = new MeshGeometry3D();
            var pos = new Point3DCollection();
            var uv = new PointCollection();
            var normals = new Vector3DCollection();
            var idx = new Int32Collection();
            for (int i = 0; i <= segs; i++)
            {
                double a = 2 * Math.PI * i / segs;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                double u = (double)i / segs;
                pos.Add(new Point3D(inner * cos, 0, inner * sin));
                uv.Add(new Point(u, 0));
                normals.Add(new Vector3D(0, 1, 0));
                pos.Add(new Point3D(outer * cos, 0, outer * sin));
                uv.Add(new Point(u, 1));
                normals.Add(new Vector3D(0, 1, 0));
                if (i < segs)
                {
                    int k = i * 2;
                    // Indices k..k+3 are the inner and outer points of this step and the next,
                    // giving two triangles for each ring segment.
                    idx.Add(k); idx.Add(k + 2); idx.Add(k + 1);
                    idx.Add(k + 1); idx.Add(k + 2); idx.Add(k + 3);
                }
            }
            mesh.Positions = pos;
            mesh.TextureCoordinates = uv;
            mesh.Normals = normals;
            mesh.TriangleIndices = idx;
            mesh.Freeze();
            return mesh;
        }

        /// <summary>
        /// Builds and caches a w×h BGRA texture from a color function. Normally the function gets
        /// the unit-sphere direction of each texel center, so 3D noise wraps seamlessly around a
        /// sphere. With raw set it gets (u, v, 0) in [0,1] instead. The cache lookup is by key
        /// alone.
        /// </summary>
        private static ImageBrush TextureBrush(string key, int w, int h, Func<double, double, double, Color> color, bool raw = false)
        {
            if (TexCache.TryGetValue(key, out var cached)) return cached;
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                // Pixel centers (+0.5) keep theta strictly inside (0, π), so the top and bottom
                // rows avoid sampling exactly at the poles.
                double theta = Math.PI * (y + 0.5) / h;
                for (int x = 0; x < w; x++)
                {
                    Color c;
                    if (raw)
                        c = color((x + 0.5) / w, (y + 0.5) / h, 0);
                    else
                    {
                        double phi = 2 * Math.PI * (1 - (x + 0.5) / w);
                        c = color(Math.Sin(theta) * Math.Cos(phi), Math.Cos(theta), Math.Sin(theta) * Math.Sin(phi));
                    }
                    // Bytes are written as B, G, R, A to match PixelFormats.Bgra32.
                    int i = (y * w + x) * 4;
                    px[i] = c.B;
                    px[i + 1] = c.G;
                    px[i + 2] = c.R;
                    px[i + 3] = c.A;
                }
            }
            // Stride w*4 bytes per row; the bitmap and brush are frozen so they can be cached
            // statically and shared across rebuilds.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            bmp.Freeze();
            var brush = new ImageBrush(bmp);
            brush.Freeze();
            TexCache[key] = brush;
            return brush;
        }

        /// <summary>
        /// Deterministic integer hash of a lattice point. Multiplications wrap in C#'s default
        /// unchecked arithmetic, &gt;&gt;&gt; is an unsigned shift, and the low 24 bits divided by
        /// 16777215 give a value in [0,1].
        /// </summary>
        private static double Hash(int x, int y, int z)
        {
            int n = x * 374761393 + y * 668265263 + z * 1274126177;
            n = (n ^ (n >>> 13)) * 1274126177;
            return (uint)((n ^ (n >>> 16)) & 0xFFFFFF) / 16777215.0;
        }

        /// <summary>
        /// Value noise: the eight hashed lattice corners around the point are blended trilinearly
        /// with smoothstep weights 3t² − 2t³, so the result is continuous, stays in [0,1], and has
        /// no visible grid creases.
        /// </summary>
        private static double Noise(double x, double y, double z)
        {
            static double Lerp(double a, double b, double t) => a + (b - a) * t;
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
            double fx = x - xi, fy = y - yi, fz = z - zi;
            double u = fx * fx * (3 - 2 * fx);
            double v = fy * fy * (3 - 2 * fy);
            double w = fz * fz * (3 - 2 * fz);
            double x00 = Lerp(Hash(xi, yi, zi), Hash(xi + 1, yi, zi), u);
            double x10 = Lerp(Hash(xi, yi + 1, zi), Hash(xi + 1, yi + 1, zi), u);
            double x01 = Lerp(Hash(xi, yi, zi + 1), Hash(xi + 1, yi, zi + 1), u);
            double x11 = Lerp(Hash(xi, yi + 1, zi + 1), Hash(xi + 1, yi + 1, zi + 1), u);
            return Lerp(Lerp(x00, x10, v), Lerp(x01, x11, v), w);
        }

        /// <summary>
        /// Fractal sum of noise octaves: each octave halves in amplitude and roughly doubles in
        /// frequency (×2.03 so lattices do not line up). The sum is divided by the total amplitude,
        /// so the result stays in [0,1]. The seed shifts the sample point, giving each texture its
        /// own pattern; with oct = 0 the result is 0/0, which is NaN.
        /// </summary>
        private static double Fbm(double x, double y, double z, double freq, int oct, int seed)
        {
            double sum = 0, amp = 0.5, norm = 0;
            for (int i = 0; i < oct; i++)
            {
                sum += amp * Noise(x * freq + seed * 17.3, y * freq + seed * 3.1, z * freq + seed * 9.7);
                norm += amp;
                amp *= 0.5;
                freq *= 2.03;
            }
            return sum / norm;
        }

        /// <summary>
        /// Linear blend of all four channels with t clamped to [0,1]; casting to byte truncates.
        /// Example: blending 0 and 255 at 0.5 gives 127.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Scales RGB by k, clamps each channel to 0..255 and keeps alpha; k above 1 brightens.
        /// </summary>
        private static Color Shade(Color c, double k)
            => Color.FromArgb(c.A,
                (byte)Math.Max(0, Math.Min(255, c.R * k)),
                (byte)Math.Max(0, Math.Min(255, c.G * k)),
                (byte)Math.Max(0, Math.Min(255, c.B * k)));

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        /// <summary>
        /// Domain-warped noise: b is sampled at a point shifted by a, then three ramps map the
        /// blend d to deep red, orange and pale yellow. Example: d = 0.5 falls in the middle ramp
        /// at (0.5 − 0.45)/0.17 ≈ 0.29.
        /// </summary>
        private static Color SunColor(double x, double y, double z)
        {
            double a = Fbm(x, y, z, 3, 5, 1);
            double b = Fbm(x + a, y + a, z, 7, 4, 2);
            double c = Fbm(x, y, z, 28, 2, 3);
            double d = 0.5 * a + 0.42 * b + 0.12 * c - 0.03;
            if (d < 0.45) return Mix(Color.FromRgb(160, 24, 0), Color.FromRgb(255, 102, 0), d / 0.45);
            if (d < 0.62) return Mix(Color.FromRgb(255, 102, 0), Color.FromRgb(255, 184, 32), (d - 0.45) / 0.17);
            return Mix(Color.FromRgb(255, 184, 32), Color.FromRgb(255, 244, 200), (d - 0.62) / 0.25);
        }

        /// <summary>
        /// Flare alpha starts where the noise exceeds 0.52 and is full at 0.72, with at most 170 of
        /// 255, so the shell is transparent over most of the sun.
        /// </summary>
        private static Color SunFlareColor(double x, double y, double z)
        {
            double a = Clamp01((Fbm(x, y, z, 5, 5, 77) - 0.52) / 0.2);
            return Color.FromArgb((byte)(a * 170), 255, (byte)(144 + 80 * a), 32);
        }

        /// <summary>
        /// Multiplicative crater shading. Inside a crater (d &lt; 1) the factor runs from 0.72 at
        /// the center to 1 at the rim, and a rim band out to 1.25 radii brightens by 1.12.
        /// Overlapping craters multiply. Example: d = 0.5 gives 0.72 + 0.28×0.25 = 0.79. The count
        /// used on the first call for a seed is the one kept for that seed.
        /// </summary>
        private static double Craters(double x, double y, double z, int seed, int count)
        {
            if (!CraterSets.TryGetValue(seed, out var set))
            {
                var rnd = new Random(seed);
                set = new (Vector3D pos, double size)[count];
                for (int i = 0; i < count; i++)
                {
                    var p = new Vector3D(rnd.NextDouble() * 2 - 1, rnd.NextDouble() * 2 - 1, rnd.NextDouble() * 2 - 1);
                    // A near-zero random vector cannot be normalized, so it is replaced by a fixed
                    // axis.
                    if (p.Length < 0.01) p = new Vector3D(1, 0, 0);
                    p.Normalize();
                    // Cubing the random number skews crater radii toward the small end of the
                    // 0.04..0.26 range.
                    set[i] = (p, 0.04 + Math.Pow(rnd.NextDouble(), 3) * 0.22);
                }
                CraterSets[seed] = set;
            }
            double shade = 1;
            foreach (var (pos, size) in set)
            {
                double dx = x - pos.X, dy = y - pos.Y, dz = z - pos.Z;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz) / size;
                if (d < 1) shade *= 0.72 + 0.28 * d * d;
                else if (d < 1.25) shade *= 1.12;
            }
            return shade;
        }

        /// <summary>
        /// Grey noise base darkened by the seed-51 crater set.
        /// </summary>
        private static Color MercuryColor(double x, double y, double z)
        {
            double n = Fbm(x, y, z, 5, 5, 5);
            return Shade(Mix(Color.FromRgb(110, 102, 96), Color.FromRgb(180, 172, 162), n), Craters(x, y, z, 51, 70));
        }

        /// <summary>
        /// Dark plains where the noise passes 0.5, fully dark at 0.62; craters are further
        /// modulated by a finer noise between 0.85 and 1.15.
        /// </summary>
        private static Color MoonColor(double x, double y, double z)
        {
            double n = Fbm(x, y, z, 2, 4, 61);
            return Shade(Mix(Color.FromRgb(196, 194, 188), Color.FromRgb(106, 104, 102), Clamp01((n - 0.5) / 0.12)),
                Craters(x, y, z, 62, 50) * (0.85 + 0.3 * Fbm(x, y, z, 9, 3, 63)));
        }

        /// <summary>
        /// Noise stretched along y and warped by a second noise, giving swirled bands across the
        /// latitudes.
        /// </summary>
        private static Color VenusColor(double x, double y, double z)
        {
            double warp = Fbm(x, y, z, 2, 3, 9);
            double n = Fbm(x * 0.6 + warp, y * 3, z * 0.6, 3, 5, 8);
            return Mix(Color.FromRgb(194, 150, 82), Color.FromRgb(246, 230, 188), n);
        }

        /// <summary>
        /// Noise below 0.52 is ocean, with a squared ramp so deep water dominates; above it is land
        /// ramping over 0.3. y is the cosine of the polar angle, so |y| &gt; 0.84 is near the
        /// poles, and the caps blend to full white by 0.90.
        /// </summary>
        private static Color EarthColor(double x, double y, double z)
        {
            double n = Fbm(x, y, z, 2.2, 6, 21);
            double lat = Math.Abs(y);
            Color c;
            if (n < 0.52)
                c = Mix(Color.FromRgb(6, 30, 88), Color.FromRgb(30, 106, 184), Math.Pow(n / 0.52, 2));
            else
            {
                double land = (n - 0.52) / 0.3;
                c = lat > 0.55
                    ? Mix(Color.FromRgb(78, 94, 52), Color.FromRgb(140, 122, 82), land)
                    : Mix(Color.FromRgb(42, 118, 46), Color.FromRgb(200, 166, 102), land);
            }
            // Mix clamps its factor, so the cap is fully white for every |y| ≥ 0.90.
            if (lat > 0.84) c = Mix(c, Colors.White, (lat - 0.84) / 0.06);
            return c;
        }

        /// <summary>
        /// Only color alpha varies: cloud cover ramps from 0 at noise 0.5 to 235 at 0.7, over a
        /// white base.
        /// </summary>
        private static Color CloudColor(double x, double y, double z)
        {
            double warp = Fbm(x, y, z, 1.5, 3, 34);
            double a = Clamp01((Fbm(x * 1.3 + warp, y * 2.6, z * 1.3, 3, 6, 33) - 0.5) / 0.2);
            return Color.FromArgb((byte)(a * 235), 255, 255, 255);
        }

        /// <summary>
        /// Rust base with darker regions where a low-frequency noise exceeds 0.55; polar caps blend
        /// to white between |y| 0.9 and 0.95.
        /// </summary>
        private static Color MarsColor(double x, double y, double z)
        {
            double n = Fbm(x, y, z, 4, 5, 11);
            double dark = Fbm(x, y, z, 1.8, 4, 12);
            var c = Mix(Color.FromRgb(142, 52, 24), Color.FromRgb(218, 112, 62), n);
            if (dark > 0.55) c = Mix(c, Color.FromRgb(90, 38, 22), (dark - 0.55) / 0.15);
            double lat = Math.Abs(y);
            return lat > 0.9 ? Mix(c, Colors.White, (lat - 0.9) / 0.05) : c;
        }

        /// <summary>
        /// Bands from latitude y with noise turbulence. Adding 10 before % 1 keeps the argument
        /// positive, so t lies in [0,1). Example: y 0.1, freq 6.5, no turbulence gives t 0.65; with
        /// five bands that is index 3 and f 0.25, and f² = 0.0625 blends slightly toward band 4.
        /// </summary>
        private static Color BandColor(double x, double y, double z, Color[] bands, double freq, int seed, double turbAmp)
        {
            double turb = Fbm(x * 0.7, y * 6, z * 0.7, 2.5, 5, seed) - 0.5;
            double t = (y * freq + turb * turbAmp + 10) % 1;
            // The extra % guards against t×Length rounding up to Length at the top of the range.
            int i = (int)(t * bands.Length) % bands.Length;
            double f = t * bands.Length - Math.Floor(t * bands.Length);
            return Mix(bands[i], bands[(i + 1) % bands.Length], f * f);
        }

        /// <summary>
        /// Adds an oval spot: the y distance is multiplied by 2.4, squashing the spot vertically.
        /// The spot color is solid inside 0.18 and blends back to the band color by 0.3, with a
        /// noisy edge.
        /// </summary>
        private static Color JupiterColor(double x, double y, double z)
        {
            var c = BandColor(x, y, z, JupiterBands, 6.5, 41, 0.35);
            double dx = x - 0.62, dy = (y + 0.36) * 2.4, dz = z - 0.68;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double edge = Fbm(x, y, z, 14, 3, 43) * 0.06;
            if (d + edge < 0.3)
                c = Mix(Color.FromRgb(200, 82, 46), c, Clamp01((d + edge - 0.18) / 0.12));
            return c;
        }

        /// <summary>
        /// Saturn uses softer, lower-frequency bands with less turbulence than Jupiter.
        /// </summary>
        private static Color SaturnColor(double x, double y, double z) => BandColor(x, y, z, SaturnBands, 5, 44, 0.15);

        /// <summary>
        /// Pale cyan noise with a faint sine ripple in latitude added to the blend factor.
        /// </summary>
        private static Color UranusColor(double x, double y, double z)
        {
            double n = Fbm(x, y * 3, z, 2, 4, 71);
            return Mix(Color.FromRgb(142, 212, 220), Color.FromRgb(190, 236, 238), n + 0.15 * Math.Sin(y * 9));
        }

        /// <summary>
        /// Bands plus a dark spot of radius 0.16 and bright streaks where a latitude-stretched
        /// noise exceeds 0.68.
        /// </summary>
        private static Color NeptuneColor(double x, double y, double z)
        {
            var c = BandColor(x, y, z, NeptuneBands, 4, 81, 0.5);
            double dx = x + 0.5, dy = (y + 0.3) * 2.2, dz = z - 0.75;
            if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 0.16)
                c = Mix(c, Color.FromRgb(16, 32, 96), 0.75);
            double streak = Fbm(x * 0.5, y * 12, z * 0.5, 3, 4, 82);
            if (streak > 0.68)
                c = Mix(c, Color.FromRgb(232, 240, 255), (streak - 0.68) / 0.12);
            return c;
        }

        /// <summary>
        /// v runs from the inner edge (0) to the outer edge (1). The density profile has a faint
        /// inner ring, a bright main ring, gaps at 0.60–0.66 and 0.90–0.92, and a linear fade to
        /// zero at the outer edge. Sine grain adds fine ringlets, and alpha is capped at 230.
        /// </summary>
        private static Color SaturnRingColor(double v)
        {
            double grain = 0.75 + 0.25 * Math.Sin(v * 180) * Math.Sin(v * 47 + 1);
            double density = v < 0.22 ? 0.25 + v
                : v < 0.6 ? 0.85
                : v < 0.66 ? 0.06
                : v < 0.9 ? 0.7
                : v < 0.92 ? 0.1
                : 0.55 * (1 - v) / 0.08;
            double a = Clamp01(density * grain);
            var c = v < 0.22 ? Color.FromRgb(140, 124, 108)
                : v < 0.6 ? Color.FromRgb(234, 218, 180)
                : Color.FromRgb(200, 184, 152);
            return Color.FromArgb((byte)(a * 230), c.R, c.G, c.B);
        }

        /// <summary>
        /// Three opaque-ish bands (inner edge, middle, outer edge) with alpha 110, and
        /// near-transparent alpha 16 elsewhere.
        /// </summary>
        private static Color UranusRingColor(double v)
        {
            double a = v < 0.15 || (v > 0.45 && v < 0.55) || v > 0.85 ? 0.55 : 0.08;
            return Color.FromArgb((byte)(a * 200), 184, 216, 224);
        }

        /// <summary>
        /// Scattered rock texels for the belt. The texel index is recovered from u and v, and a
        /// texel becomes a rock when its hash exceeds 1 − 0.09×density. The density is Gaussian
        /// across the belt and peaks at v = 0.5. Example: at the center about 9 % of texels are
        /// rocks; the rest are fully transparent.
        /// </summary>
        private static Color BeltColor(double u, double v)
        {
            int x = (int)(u * 2048);
            int y = (int)(v * 48);
            double h = Hash(x, y, 991);
            double density = Math.Exp(-Math.Pow((v - 0.5) / 0.28, 2));
            if (h > 1 - 0.09 * density)
            {
                byte g = (byte)(120 + 100 * Hash(x, y, 992));
                return Color.FromArgb((byte)(160 + 90 * Hash(x, y, 993)), g, (byte)(g * 0.92), (byte)(g * 0.82));
            }
            return Color.FromArgb(0, 0, 0, 0);
        }

        /// <summary>
        /// Starts true, so display frames are tried first until a measured FPS drops below 35.
        /// </summary>
        private bool _showLoad = true;
        private readonly List<Body> _bodies = new();
        /// <summary>
        /// Transparent and flat models held back during RebuildScene and appended after all opaque
        /// layers.
        /// </summary>
        private readonly List<Model3D> _late = new();
        /// <summary>
        /// Sphere segment count of the current scene build, derived from the load scale.
        /// </summary>
        private int _seg = 48;

        /// <summary>
        /// GPUs in picker order; CmbGpu indices map one-to-one onto this list.
        /// </summary>
        private List<GpuInfo> _gpus = new();
        /// <summary>
        /// Load scale for the selected GPU's tier. StartMode recomputes it with the Max bump, and
        /// RebuildScene takes its segment count from it.
        /// </summary>
        private LoadScale _scale = LoadScaleForTier(GpuTier.Unknown);
        private readonly AxisAngleRotation3D _rotY = new(new Vector3D(0, 1, 0), 0);
        /// <summary>
        /// X tilt of the whole scene in degrees; FitCamera folds it into the elevation when fitting
        /// the distance.
        /// </summary>
        private readonly AxisAngleRotation3D _rotX = new(new Vector3D(1, 0, 0), 6);
        /// <summary>
        /// Shared view transform (Y rotation, then X tilt) assigned to every rebuilt scene group.
        /// </summary>
        private readonly Transform3DGroup _rot = new();

        private Model3DGroup? _torusGroup;

        private bool _running;
        private Mode _mode;
        /// <summary>
        /// A value of zero or less means no time limit: StatTimer_Tick checks for a positive value
        /// before stopping, and the summary says to run until Stop.
        /// </summary>
        private double _durationSeconds = 60;
        private double _tempThreshold = 90;
        private DateTime _startedUtc;
        /// <summary>
        /// RenderingTime of the last distinct WPF frame; zero means no frame yet, so the first
        /// delta is skipped.
        /// </summary>
        private TimeSpan _lastRender = TimeSpan.Zero;
        /// <summary>
        /// Wall time of the last WPF frame; the stat timer treats more than 5 s without one as a
        /// hang.
        /// </summary>
        private DateTime _lastFrameUtc = DateTime.MinValue;
        /// <summary>
        /// Smoothed WPF frame time in milliseconds (90/10 moving average).
        /// </summary>
        private double _frameMs;
        private DateTime _secondStart = DateTime.UtcNow;
        private int _framesThisSecond;
        private double _previewFps;
        /// <summary>
        /// Last 60 per-second FPS readings for the sparkline.
        /// </summary>
        private readonly List<double> _fpsHist = new();
        /// <summary>
        /// WPF frame statistics that ignore the first 4 s; used for the result only when the
        /// Direct3D load never ran.
        /// </summary>
        private FpsStats _fps = new() { WarmupSeconds = 4.0 };
        /// <summary>
        /// One sample per stat tick, with NaN where a reading was missing; passed to the throttle
        /// summary and the verdict.
        /// </summary>
        private readonly List<BurnSample> _samples = new();
        /// <summary>
        /// NaN until a VRAM reading arrives; the total is recorded at the same moment as the peak
        /// so both come from one sample.
        /// </summary>
        private double _maxVramUsed = double.NaN;
        private double _vramTotalAtMax = double.NaN;
        private PdhGpuMemoryCounter? _vramPdh;
        /// <summary>
        /// PDH VRAM counter initialization is tried once per window; a failure is not retried.
        /// </summary>
        private bool _vramPdhTried;
        private double _maxTemp = double.NaN;
        private double _maxPower = double.NaN;
        private string _tempSource = "";
        private string _lblLoadKindVi = "";
        private string _lblLoadKindEn = "";
        /// <summary>
        /// Cast from -1 so it cannot match a real source, which makes the first reported load
        /// source always relabel the tile.
        /// </summary>
        private GpuVendorTelemetry.Source _lblLoadSrc = (GpuVendorTelemetry.Source)(-1);
        /// <summary>
        /// Set when the device was lost, rendering threw, or frames stalled; it shapes the status
        /// dot, the result title and the verdict.
        /// </summary>
        private bool _tdr;
        private DispatcherTimer? _statTimer;
        private CancellationTokenSource? _computeCts;
        /// <summary>
        /// Only a compute load started by this window is cancelled by StopCompute; one already
        /// active elsewhere is left running.
        /// </summary>
        private bool _computeStartedByUs;
        /// <summary>
        /// Max mode defers the compute start until the stat timer sees the 3D load running, a load
        /// error, or 6 s elapsed.
        /// </summary>
        private bool _computePending;
        private CancellationTokenSource? _copyCts;
        private Thread? _copyThread;
        private CancellationTokenSource? _renderCts;
        private Thread? _renderThread;
        /// <summary>
        /// Set on the first stat tick that sees GpuRender3D active; it gates FPS display, the load
        /// average and the stop checks that read render errors.
        /// </summary>
        private bool _renderEverActive;
        private string _testRes = "";
        /// <summary>
        /// Ticks start 30 s in the past, so the first warning of each kind is logged at once and
        /// later ones at most every 30 s.
        /// </summary>
        private long _nvmlWarnTick = -30000;
        private long _slowWarnTick = -30000;
        /// <summary>
        /// Timing breakdown written by the sensor thread and read when logging a slow loop;
        /// volatile so the latest string is seen.
        /// </summary>
        private volatile string _lastReadBreakdown = "";
        /// <summary>
        /// Running sum and count of clamped load readings, giving the average used for the
        /// gpuLoaded check.
        /// </summary>
        private double _loadSum;
        private int _loadN;
        /// <summary>
        /// Records that a power reading was discarded as implausible, so the result can say so
        /// instead of leaving power blank.
        /// </summary>
        private bool _powerRejected;
        private GpuEngineUtil? _gpuEng;

        /// <summary>
        /// Series names also serve as keys into the charts' series lists when styling them.
        /// </summary>
        private const string SerTemp = "Nhiệt GPU (°C)";
        private const string SerLoad = "Tải GPU (%)";
        private const string SerCpuTemp = "Nhiệt CPU (°C)";
        private const string SerCpuLoad = "Tải CPU (%)";

        /// <summary>
        /// The user stop reason; BuildResultText compares against this text to detect an early
        /// stop.
        /// </summary>
        private const string StopByUser = "Người dùng bấm Dừng";

        /// <summary>
        /// The one open window. ShowFor activates it instead of opening another, and the Closed
        /// handler clears it.
        /// </summary>
        private static GpuBurnInWindow? _open;
        /// <summary>
        /// True while ShowFor awaits GPU enumeration, so a second call in that gap is ignored.
        /// </summary>
        private static bool _opening;

        private GpuInfo _selectedGpu = null!;

        /// <summary>
        /// The sensor thread publishes a new sample object each loop and the UI thread only reads
        /// the reference, so each tick sees one complete sample.
        /// </summary>
        private volatile SensorSample? _sensor;
        /// <summary>
        /// Set on close; the sensor loop exits after its current pass and then disposes its own
        /// handles.
        /// </summary>
        private volatile bool _sensorStop;
        private NvmlTelemetryService? _nvmlOwn;
        private string? _nvmlPci;
        /// <summary>
        /// Tick of the last failed NVML initialization; NvmlRetryDue uses it to wait 30 s between
        /// retries.
        /// </summary>
        private long _nvmlInitFailTick;
        /// <summary>
        /// Handle from App.Sensors.AcquireFast, held for the window's lifetime and disposed in the
        /// Closed handler.
        /// </summary>
        private IDisposable? _sensorFast;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// SetThreadExecutionState flags: CONTINUOUS with SYSTEM and DISPLAY keeps the machine and
        /// screen awake, and CONTINUOUS alone clears that request.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        /// <summary>
        /// Picks the English or Vietnamese text from the current language setting.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Entry point. It checks the license, reuses an open window, and enumerates GPUs on the
        /// thread pool. _opening blocks re-entry during the await, and _open is checked again
        /// afterwards in case a window appeared meanwhile.
        /// </summary>
        public static async void ShowFor(Window? owner)
        {
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "stress.gpu")) return;
            if (_open is not null) { _open.Activate(); return; }
            if (_opening) return;
            _opening = true;

            List<GpuInfo> gpus;
            try
            {
                gpus = await Task.Run(GpuInfoService.GetGpus);
            }
            catch
            {
                // Any enumeration error leaves an empty list; the window still opens, and
                // SelectedGpu then returns null.
                gpus = new List<GpuInfo>();
            }
            finally { _opening = false; }

            if (_open is not null) { _open.Activate(); return; }

            var w = new GpuBurnInWindow(gpus);
            // The owner is set only when it is loaded, since a window cannot own another before it
            // has been shown.
            if (owner is not null && owner.IsLoaded) w.Owner = owner;
            _open = w;
            w.Show();
        }

        /// <summary>
        /// Builds the UI state, restores saved options, shows the static preview, and starts the
        /// idle sensor timer and the background sensor thread. The Closed handler undoes these.
        /// </summary>
        private GpuBurnInWindow(List<GpuInfo> gpus)
        {
            InitializeComponent();
            SysInfoWpf.Controls.Ui.FitToWorkArea(this);
            SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);
            // The Y rotation is added before the X tilt, so the scene spins about its own axis and
            // is then tilted toward the camera.
            _rot.Children.Add(new RotateTransform3D(_rotY));
            _rot.Children.Add(new RotateTransform3D(_rotX));

            _gpus = gpus ?? new List<GpuInfo>();
            // The list is reordered before the combo is filled, so combo indices match _gpus
            // indices for SelectedGpu.
            _gpus = GpuVendorTelemetry.OrderForPicker(_gpus);
            foreach (var g in _gpus)
                CmbGpu.Items.Add(g.Name + (g.IsDiscrete ? L("  (rời)", "  (discrete)") : L("  (tích hợp / on)", "  (integrated)")));
            int defIdx = GpuVendorTelemetry.DefaultIndex(_gpus);
            // When DefaultIndex is negative, no item is selected and SelectedGpu falls back to the
            // first GPU.
            if (defIdx >= 0) CmbGpu.SelectedIndex = defIdx;

            // Restores the saved test resolution by matching the items' Tag text; with no match
            // the XAML default stays.
            string savedRes = AppSettings.GpuTestRes;
            foreach (var o in CmbTestRes.Items)
            {
                if (o is ComboBoxItem it && it.Tag is string tag && tag == savedRes) { CmbTestRes.SelectedItem = it; break; }
            }

            PrefBind.ComboTag(CmbDuration, "gpu.duration");
            PrefBind.ComboTag(CmbTempThreshold, "gpu.temp_limit");
            PrefBind.ComboTag(CmbLod, "gpu.lod");
            PrefBind.Check(ChkHeavyEffect, "gpu.heavy_effect");
            PrefBind.Check(ChkKeepAwake, "gpu.keep_awake");

            RunTempLbl.Text = L("Nhiệt GPU ", "GPU Temp ");
            RunCpuTempLbl.Text = L("Nhiệt CPU ", "CPU Temp ");
            RunLoadLbl.Text = L("Tải GPU ", "GPU Load ");
            RunCpuLoadLbl.Text = L("Tải CPU ", "CPU Load ");
            RunSetupLbl.Text = L("⚙  Setup nâng cao", "⚙  Advanced setup");
            BtnSetup.ToolTip = L("Mở các tùy chọn nâng cao: độ phân giải, GPU, thời gian, ngưỡng nhiệt, toàn màn hình…",
                "Open advanced options: resolution, GPU, duration, temperature limit, full screen…");

            UpdateGpuInfoText();
            ShowStaticPreview();
            UpdateOptionSummary();

            // Updates the readouts every 500 ms while idle; IdleSensorTimer_Tick returns at once
            // during a test because the stat timer takes over.
            var idleSensors = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            idleSensors.Tick += IdleSensorTimer_Tick;
            idleSensors.Start();
            try { _sensorFast = App.Sensors?.AcquireFast(); }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.SensorFast", ex); }
            // Background thread, so it never keeps the process alive, and below normal priority so
            // sensor reads do not compete with the load.
            new Thread(SensorLoop) { IsBackground = true, Name = "GpuBurnInSensors", Priority = ThreadPriority.BelowNormal }.Start();
            // On close, the idle timer and fast sensor handle are released, the preview stopped
            // and the sensor thread signalled. StopInternal runs with the window-close reason,
            // which skips the result text, and the singleton is cleared.
            Closed += (_, _) =>
            {
                idleSensors.Stop();
                try
                {
                    _sensorFast?.Dispose();
                    _sensorFast = null;
                }
                catch
                {
                }

                StopCinematic();
                _sensorStop = true;
                StopInternal("Đóng cửa sổ");
                _open = null;
            };
        }

        /// <summary>
        /// Rebuilds the load tile title from the discrete or integrated tag and the source tag, and
        /// remembers the source so SampleSensors relabels only on a change.
        /// </summary>
        private void SetLoadLabel(GpuVendorTelemetry.Source src)
        {
            _lblLoadSrc = src;
            string tag = GpuVendorTelemetry.SourceTag(src);
            LblLoad.Text = L("TẢI GPU" + _lblLoadKindVi + tag, "GPU LOAD" + _lblLoadKindEn + tag);
        }

        /// <summary>
        /// A valid combo index maps into _gpus. Otherwise the first GPU is returned, or null when
        /// the list is empty despite the non-null annotation.
        /// </summary>
        private GpuInfo SelectedGpu()
        {
            if (CmbGpu.SelectedIndex >= 0 && CmbGpu.SelectedIndex < _gpus.Count)
                return _gpus[CmbGpu.SelectedIndex];
            return _gpus.FirstOrDefault()!;
        }

        /// <summary>
        /// Refreshes _selectedGpu, the tile labels and the info lines. A null GPU gives a
        /// medium-load notice and empty details; errors are shown in TxtGpuInfo.
        /// </summary>
        private void UpdateGpuInfoText()
        {
            try
            {
                _selectedGpu = SelectedGpu();
                bool discrete = _selectedGpu is not null && _selectedGpu.IsDiscrete;
                string kindTag = _selectedGpu is null ? "" : (discrete ? " (RỜI)" : " (ON)");
                string kindEnTag = _selectedGpu is null ? "" : (discrete ? " (DISCRETE)" : " (INTEGRATED)");
                LblTemp.Text = L("NHIỆT GPU" + kindTag, "GPU TEMP" + kindEnTag);
                _lblLoadKindVi = kindTag; _lblLoadKindEn = kindEnTag;
                // The load label starts from the vendor plan's expected source; SampleSensors
                // later relabels it to the source that actually delivered readings.
                SetLoadLabel(_selectedGpu is null ? GpuVendorTelemetry.Source.None : GpuVendorTelemetry.PlanFor(_selectedGpu.Vendor, _selectedGpu.IsDiscrete).Load);
                LblPower.Text = L("ĐIỆN" + kindTag, "POWER" + kindEnTag);

                if (_selectedGpu is null)
                {
                    TxtGpuName.Text = L("Không nhận diện được GPU qua WMI — vẫn chạy được với mức tải vừa.",
                        "Could not detect the GPU via WMI — the test still runs at medium load.");
                    TxtGpuInfo.Text = "";
                    return;
                }

                // The line about the adapter being rendered on is added only during a test once
                // GpuRender3D reports an adapter name.
                TxtGpuName.Text = _selectedGpu.Name + " · " + _selectedGpu.KindText + " · VRAM " + _selectedGpu.VramText
                    + (_running && GpuRender3D.Active && GpuRender3D.AdapterName.Length > 0
                        ? L("\nĐang vẽ 3D trên: " + GpuRender3D.AdapterName + " · " + GpuRender3D.WorkloadText,
                            "\nRendering 3D on: " + GpuRender3D.AdapterName + " · " + GpuRender3D.WorkloadText)
                        : "");

                string dxVer = GpuInfoService.GetDirectXVersion();
                bool hasVulkan = GpuInfoService.IsVulkanRuntimeInstalled();
                string? vendorStr = _selectedGpu.Vendor == GpuVendor.Unknown ? null : _selectedGpu.Vendor.ToString();
                string? driverTxt = _selectedGpu.DriverVersion.Length > 0 ? _selectedGpu.DriverVersion : null;

                string loadInfo = LoadScaleText(_scale);
                TxtGpuInfo.Text = L(
                    $"Hãng: {vendorStr ?? "không rõ"} · Driver {driverTxt ?? "không rõ"} · Mức tải: {loadInfo} · DirectX runtime: {(dxVer.Length > 0 ? dxVer : "không đọc được")} · Vulkan: {(hasVulkan ? "đã cài" : "chưa cài")}.",
                    $"Vendor: {vendorStr ?? "unknown"} · Driver {driverTxt ?? "unknown"} · Load: {loadInfo} · DirectX runtime: {(dxVer.Length > 0 ? dxVer : "unreadable")} · Vulkan: {(hasVulkan ? "installed" : "not installed")}.");
            }
            catch (Exception ex)
            {
                TxtGpuInfo.Text = L("Lỗi nhận diện GPU: ", "Could not detect the GPU: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// Describes the three modes using the current test resolution.
        /// </summary>
        private string LoadScaleText(LoadScale s)
        {
            var (tw, th) = ReadTestRes();
            return L(
                $"Nhanh {tw}×{th} · Burn-in siêu mẫu 1,5× · Cực đại siêu mẫu 2× + Ultra (card mạnh tự thêm lớp vẽ)",
                $"Quick {tw}×{th} · Burn-in 1.5× supersampling · Maximum 2× supersampling + Ultra (strong cards add draw passes automatically)");
        }

        /// <summary>
        /// Parses a ComboBoxItem Tag of the form "WxH". Anything else, including a missing combo,
        /// zero or negative values, or extra parts, gives 1280×720.
        /// </summary>
        private (int w, int h) ReadTestRes()
        {
            if (CmbTestRes?.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
            {
                var parts = tag.Split('x');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int w)
                    && int.TryParse(parts[1], out int h)
                    && w > 0 && h > 0)
                {
                    return (w, h);
                }
            }
            return (1280, 720);
        }

        /// <summary>
        /// The blur is applied only when checked, during a test on a discrete GPU that does not
        /// share the display, and when the load scale asks for blur or the mode is Max. In every
        /// other case any blur is removed.
        /// </summary>
        private void ApplyHeavyEffect()
        {
            try
            {
                bool effect = ChkHeavyEffect.IsChecked == true && _scale is not null
                    && (_scale.UseBlur || _mode == Mode.Max)
                    && _running && _selectedGpu is not null && _selectedGpu.IsDiscrete && !GpuRender3D.SharesDisplay;
                View3D.Effect = effect ? new BlurEffect { Radius = 1.5, KernelType = KernelType.Gaussian } : null;
            }
            catch { }
        }

        private void BtnModeQuick_Click(object sender, RoutedEventArgs e) => StartMode(Mode.Quick);
        private void BtnModeBurn_Click(object sender, RoutedEventArgs e) => StartMode(Mode.BurnIn);
        private void BtnModeMax_Click(object sender, RoutedEventArgs e) => StartMode(Mode.Max);
        /// <summary>
        /// The VRAM test has its own window and runs outside this window's test state.
        /// </summary>
        private void BtnModeVram_Click(object sender, RoutedEventArgs e)
        {
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(this, "stress.gpu")) return;
            GpuVramAutoMaxWindow.ConfirmAndRun(this);
        }
        /// <summary>
        /// Re-runs the last mode with the current options; on the first run _mode holds its default
        /// value, Quick.
        /// </summary>
        private void BtnRerun_Click(object sender, RoutedEventArgs e) => StartMode(_mode);
        private void BtnHideResult_Click(object sender, RoutedEventArgs e) => PnlResult.Visibility = Visibility.Collapsed;
        private void BtnStop_Click(object sender, RoutedEventArgs e) => StopInternal(StopByUser);

        private void BtnSetup_Click(object sender, RoutedEventArgs e)
            => SetupOverlay.Visibility = Visibility.Visible;
        private void SetupOverlay_Close(object sender, RoutedEventArgs e)
            => SetupOverlay.Visibility = Visibility.Collapsed;
        private void SetupOverlay_BackdropDown(object sender, MouseButtonEventArgs e)
            => SetupOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Starts a test: it checks license and state, confirms the heavy modes, resets all
        /// statistics, then starts the preview, the WPF frame hook, the stat timer and the load
        /// threads. Any exception is shown in the status text.
        /// </summary>
        private void StartMode(Mode mode)
        {
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(this, "stress.gpu")) return;
            try
            {
                if (_running) return;
                // A render thread from the previous test may still be winding down after
                // cancellation; starting another now would run two loads, so the user is asked to
                // retry.
                if ((_renderThread != null && _renderThread.IsAlive) || GpuRender3D.Active)
                {
                    TxtStatus.Text = "Tải 3D lần trước đang dừng — đợi 1–2 giây rồi bấm lại.";
                    return;
                }

                if (mode == Mode.BurnIn || mode == Mode.Max)
                {
                    var should = AppDialog.Show(this,
                        "🔴 NGUY HIỂM — chế độ Burn-in / Cực đại ép card đồ họa (và cả CPU) chạy rất nặng, máy RẤT NÓNG. Đây là mức chỉ dành cho KỸ THUẬT, người dùng thông thường không cần chạy.\n\nĐÂY KHÔNG PHẢI bài đo FPS. Mục đích là ép tải tối đa để kiểm tra độ ổn định và nhiệt — nên trong lúc test, FPS thấp và máy chạy chậm là điều BÌNH THƯỜNG. Máy khỏe sẽ chịu tải mượt hơn, máy yếu sẽ chạy chậm hơn, đó là tự nhiên và không có nghĩa là máy kém. Muốn ĐO FPS hãy dùng chế độ “Nhanh · 1 phút”.\n\nTrước khi chạy:\n• Bắt buộc CẮM SẠC.\n• Đặt máy nơi THOÁNG KHÍ, không che quạt / khe tản nhiệt.\n\nChạy nóng kéo dài có thể làm GIẢM TUỔI THỌ linh kiện. EVVOVO tự dừng khi chạm ngưỡng nhiệt (Esc = dừng ngay). Nếu test bị dừng/treo, đó KHÔNG khẳng định card lỗi — xem ghi chú trong kết quả.\n\nVẫn tiếp tục chạy mức này?",
                        "Cảnh báo — " + (mode == Mode.Max ? "Cực đại (chỉ kỹ thuật)" : "Burn-in (chỉ kỹ thuật)"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Heavy modes go ahead only after an explicit Yes.
                    if (should != MessageBoxResult.Yes) return;
                }

                try { if (ChkFullscreen.IsChecked != true) ChkFullscreen.IsChecked = true; } catch { }
                // Fullscreen is entered first and layout forced, so PreviewPixelSize sees the new
                // host size when StartRender computes the render size.
                UpdateLayout();

                _mode = mode;
                _selectedGpu = SelectedGpu();
                if (_selectedGpu is not null && IsVirtualPnp(_selectedGpu.PnpDeviceId))
                {
                    TxtStatus.Text = "Card đồ họa ảo (" + _selectedGpu.Name + " - máy ảo): không chạy Burn-in để tránh treo máy. Burn-in chỉ có ý nghĩa trên card thật.";
                    Diag.Log("GpuBurnIn", "Warn", TxtStatus.Text);
                    return;
                }
                var tier = _selectedGpu?.Tier ?? GpuTier.Unknown;
                // Max raises the tier one step, unless the GPU is already top tier or integrated,
                // so it gets the next tier's load scale.
                if (mode == Mode.Max
                    && tier != GpuTier.HighDiscrete
                    && tier != GpuTier.Integrated)
                    tier += 1;
                _scale = LoadScaleForTier(tier);
                if (_wpfScene) RebuildScene();
                UpdateGpuInfoText();

                // Quick always runs 60 s regardless of the duration combo.
                _durationSeconds = mode == Mode.Quick ? 60.0 : ReadDurationSeconds();
                _tempThreshold = ReadTempThreshold();

                _fps = new FpsStats { WarmupSeconds = 4.0 };
                _samples.Clear();
                _maxVramUsed = double.NaN;
                _vramTotalAtMax = double.NaN;
                _fpsHist.Clear();
                _maxTemp = double.NaN;
                _maxPower = double.NaN;
                _tempSource = "";
                _tdr = false;
                // Load average, power note and render flag are reset, so results never mix with a
                // previous run.
                _loadSum = 0; _loadN = 0; _powerRejected = false; _renderEverActive = false;
                TempChart.HotLine = _tempThreshold;
                TempChart.ShowAll = true;
                LoadChart.ShowAll = true;
                RunTempVal.Text = "— đang chờ số đo nhiệt đầu tiên…";
                RunCpuTempVal.Text = "";
                RunLoadVal.Text = "";
                RunCpuLoadVal.Text = "";
                _startedUtc = DateTime.UtcNow;
                _lastRender = TimeSpan.Zero;
                _lastFrameUtc = DateTime.UtcNow;
                _secondStart = DateTime.UtcNow;
                _framesThisSecond = 0;
                _frameMs = 0.0;
                _running = true;

                // Keep-awake applies when the checkbox is checked or missing.
                KeepAwake(ChkKeepAwake == null || ChkKeepAwake.IsChecked == true);
// The preview is prepared before OnRender is hooked, so the first WPF frame already sees the
// chosen preview source.
OnTestStarted();
                CompositionTarget.Rendering += OnRender;

                _statTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _statTimer.Tick += StatTimer_Tick;
                _statTimer.Start();

                // The compute panel is shown only for Max; in other modes its text is set to the
                // Vietnamese word for off.
                PnlCompute.Visibility = mode == Mode.Max ? Visibility.Visible : Visibility.Collapsed;
                StartRender();
                // Compute is not started here; StatTimer_Tick starts it once the 3D load is up,
                // errors, or 6 s pass.
                _computePending = mode == Mode.Max;
                TxtCompute.Text = mode == Mode.Max ? L("chờ tải 3D chạy…", "waiting for the 3D load…") : "tắt";
// The copy load runs only in Max and only when its checkbox is checked.
if (mode == Mode.Max && ChkCopyEngine != null && ChkCopyEngine.IsChecked == true)
                    StartCopyEngine();
                ApplyHeavyEffect();

                SetRunningUi(true);
                TxtStatus.Text = mode == Mode.BurnIn ? "Đang chạy Burn-in…"
                    : mode == Mode.Quick ? "Đang đo nhanh 60 giây…" : "Đang chạy Cực đại (3D + Compute)…";
                StatusDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            }
            catch (Exception ex)
            {
                TxtStatus.Text = L("Lỗi bắt đầu test: ", "Could not start the test: ") + Diag.UserReason(ex);
            }
        }

        /// <summary>
        /// Starts GpuStress on a background thread with a 4 MB stack, targeting the selected
        /// adapter by LUID (0 when no GPU is selected). If a compute load is already active,
        /// nothing starts and the flag stays false so StopCompute will not cancel it.
        /// </summary>
        private void StartCompute()
        {
            try
            {
                if (GpuStress.Active) { _computeStartedByUs = false; return; }

                _computeCts = new CancellationTokenSource();
                var token = _computeCts.Token;
                long luid = _selectedGpu is not null ? _selectedGpu.AdapterLuid : 0;

                // Finer dispatch is chosen when the 3D load shares the display adapter.
                GpuStress.FineGrainedDispatch = GpuRender3D.SharesDisplay;

                var t = new Thread(() =>
                {
                    try { GpuStress.Run(token, luid); }
                    catch (Exception ex) { Diag.Silent("GpuBurnIn.Compute", ex); }
                }, 4 * 1024 * 1024)
                { IsBackground = true, Name = "GpuBurnInCompute" };
                t.Start();

                _computeStartedByUs = true;
            }
            catch (Exception ex)
            {
                TxtCompute.Text = L("không bật được: ", "could not enable: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// Render size keeps the test resolution's pixel count but uses the preview's aspect ratio,
        /// scaled by the mode boost. Example: 1920×1080 with a 1500×600 preview (aspect 0.4) gives
        /// w = √(2073600/0.4) ≈ 2277 and h = 910 in Quick. Burn-in multiplies each side by 1.5,
        /// giving 2.25× the pixels.
        /// </summary>
        private void StartRender()
        {
            try
            {
                _renderCts = new CancellationTokenSource();
                var token = _renderCts.Token;

                var (pw, ph) = PreviewPixelSize();
                double aspect = (double)ph / Math.Max(1, pw);
                bool isQuick = _mode == Mode.Quick;
                bool isMax = _mode == Mode.Max;
                double boost = isQuick ? 1.0
                    : isMax ? 2.0
                    : 1.5;
                var (testW, testH) = ReadTestRes();
                _testRes = testW.ToString() + "×" + testH.ToString();
                int w = (int)Math.Round(Math.Sqrt((double)testW * testH / aspect) * boost);

                var opt = new GpuRender3D.Options
                {
                    PreferLuid = _selectedGpu is not null ? _selectedGpu.AdapterLuid : 0,
                    Width = w,
                    Height = Math.Max(120, (int)(w * aspect)),
                    PassesPerFrame = 1,
                    FixedWorkload = isQuick,
                    TargetFrameMs = isMax ? 20 : 14,
                    Lod = LodOverride(isMax ? 3 : 2),
                    DisplayWidth = Math.Min(1920, pw),
                    DisplayHeight = Math.Max(16, (int)(Math.Min(1920, pw) * aspect)),
                    SharePriorityWithCompute = isMax,
                };

                var t = new Thread(() =>
                {
                    try { GpuRender3D.Run(token, opt); }
                    catch (Exception ex) { Diag.Silent("GpuBurnIn.Render3D", ex); }
                }, 4 * 1024 * 1024)
                { IsBackground = true, Name = "GpuBurnInRender3D" };
                t.Start();
                // The thread is kept so StartMode can refuse a new test while this one is still
                // alive after cancellation.
                _renderThread = t;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = L("Không bật được tải 3D Direct3D: ", "Could not start the Direct3D 3D load: ") + Diag.UserReason(ex);
            }
        }

        /// <summary>
        /// Cancels the render token without waiting for the thread to finish; StartMode checks
        /// IsAlive before the next run.
        /// </summary>
        private void StopRender()
        {
            try { _renderCts?.Cancel(); } catch { }
            _renderCts = null;
        }

        private void StopCompute()
        {
            try { if (_computeStartedByUs) _computeCts?.Cancel(); } catch { }
            _computeStartedByUs = false;
            _computeCts = null;
        }

        /// <summary>
        /// Waits up to 2 s for a previous copy thread to end, and returns without starting if a
        /// copy load is still active.
        /// </summary>
        private void StartCopyEngine()
        {
            try
            {
                try { if (_copyThread != null && _copyThread.IsAlive) _copyThread.Join(2000); } catch { }
                if (GpuCopyStress.Active) return;
                _copyCts = new CancellationTokenSource();
                var token = _copyCts.Token;
                long luid = _selectedGpu is not null ? _selectedGpu.AdapterLuid : 0;
                var t = new Thread(() => { try { GpuCopyStress.Run(token, luid); } catch (Exception ex) { Diag.Silent("GpuBurnIn.CopyEngine", ex); } }, 2 * 1024 * 1024)
                { IsBackground = true, Name = "GpuBurnInCopy" };
                t.Start();
                _copyThread = t;
            }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.StartCopyEngine", ex); }
        }

        private void StopCopyEngine()
        {
            try { _copyCts?.Cancel(); } catch { }
            _copyCts = null;
        }

        /// <summary>
        /// Locks the mode buttons and device and resolution pickers during a test, and hides the
        /// previous result when a new one starts.
        /// </summary>
        private void SetRunningUi(bool running)
        {
            PnlModes.IsEnabled = !running;
            PnlModes.Opacity = running ? 0.55 : 1.0;
            BtnStop.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            CmbGpu.IsEnabled = !running;
            CmbTestRes.IsEnabled = !running;
            if (running) PnlResult.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops a test once; later calls return at once because _running is already false. It
        /// releases keep-awake and fullscreen, the preview, the frame hook and the stat timer,
        /// records a lost device, cancels the loads, restores the UI and writes the result unless
        /// the window is closing.
        /// </summary>
        private void StopInternal(string reason)
        {
            if (!_running) return;
            _running = false;
            KeepAwake(false);
            try { if (ChkFullscreen.IsChecked == true) ChkFullscreen.IsChecked = false; } catch { }
            _computePending = false;
OnTestStopped();
            try { CompositionTarget.Rendering -= OnRender; } catch { }
            try { _statTimer?.Stop(); _statTimer = null; } catch { }
            // The device-lost state is read before StopRender, while the renderer still reports
            // it.
            if (GpuRender3D.DeviceLost) _tdr = true;
            StopCompute();
            StopCopyEngine();
            StopRender();
            ApplyHeavyEffect();
            SetRunningUi(false);
            UpdateGpuInfoText();
            TxtStatus.Text = "Đã dừng: " + reason;
            StatusDot.Fill = new SolidColorBrush(_tdr ? Color.FromRgb(239, 68, 68) : Color.FromRgb(100, 116, 139));
            // The window-close reason is compared literally, so closing mid-test builds no result.
            if (reason != "Đóng cửa sổ") BuildResultText(reason);
        }

        /// <summary>
        /// A non-negative integer Tag is clamped to 0..3; a missing item, a non-numeric tag or a
        /// negative value gives the mode default.
        /// </summary>
        private int LodOverride(int def)
        {
            var item = CmbLod?.SelectedItem as ComboBoxItem;
            if (item?.Tag is string t
                && int.TryParse(t, NumberStyles.Integer, Inv, out int v)
                && v >= 0)
                return Math.Max(0, Math.Min(3, v));
            return def;
        }

        /// <summary>
        /// With on false only ES_CONTINUOUS is passed, which clears the earlier request and lets
        /// the system sleep again.
        /// </summary>
        private void KeepAwake(bool on)
        {
            try { SetThreadExecutionState(on ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED) : ES_CONTINUOUS); }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.KeepAwake", ex); }
        }

        /// <summary>
        /// Writes the result panel: a title chosen by priority, then device, resolution, FPS, load,
        /// temperature, VRAM, throttle and power lines, then the GpuBurnInCore verdict with its
        /// method lines.
        /// </summary>
        private void BuildResultText(string reason)
        {
            try
            {
                string modeVi = _mode == Mode.Quick ? "Nhanh 1 phút" : _mode == Mode.BurnIn ? "Burn-in" : "Cực đại (3D + Compute)";
                string modeEn = _mode == Mode.Quick ? "Quick 1 min" : _mode == Mode.BurnIn ? "Burn-in" : "Maximum (3D + Compute)";

                // Over-temperature is judged from the peak reading, so it also holds when the run
                // ended for another reason after crossing the limit.
                bool overTemp = !double.IsNaN(_maxTemp) && _maxTemp >= _tempThreshold;
                bool rendered = _renderEverActive;
                double avgLoad = _loadN > 0 ? _loadSum / _loadN : double.NaN;
                bool gpuLoaded = GpuBurnInCore.GpuWasLoaded(avgLoad);
                double ranSeconds = (DateTime.UtcNow - _startedUtc).TotalSeconds;
                // An early stop is a user stop (button or Esc) more than 1 s before the set
                // duration. Example: with 600 s, stopping at 598.5 s counts as early and at 599.5
                // s does not.
                bool earlyStop = (reason == StopByUser || reason == "Người dùng bấm Esc") && _durationSeconds > 0
                                  && ranSeconds < _durationSeconds - 1.0;

                // Title priority: lost device, then over-temperature, then early stop, then too
                // little load (only when a load was measured), otherwise completed.
                string title = _tdr ? "⚠ GPU / driver mất ổn định dưới tải"
                    : overTemp ? "⚠ Dừng vì nhiệt cao"
                    : earlyStop ? L($"■ Đã dừng sớm — {modeVi} (chạy {FormatDuration(TimeSpan.FromSeconds(ranSeconds))})",
                                   $"■ Stopped early — {modeEn} (ran {FormatDuration(TimeSpan.FromSeconds(ranSeconds))})")
                    : (!gpuLoaded && !double.IsNaN(avgLoad)) ? "⚠ GPU chưa được tải đầy — kết quả chưa đánh giá được"
                    : L("✓ Hoàn tất " + modeVi, "✓ Completed " + modeEn);
                TxtResultTitle.Text = title;

                var sb = new StringBuilder();
                sb.AppendLine(_selectedGpu is not null ? $"GPU: {_selectedGpu.Name} ({_selectedGpu.KindText})" : L("GPU: không rõ", "GPU: unknown"));
                if (rendered && GpuRender3D.AdapterName.Length > 0)
                    sb.AppendLine(L("Tải 3D vẽ trên: " + GpuRender3D.AdapterName + " · " + GpuRender3D.WorkloadText + " (Direct3D 11 offscreen, không VSync)",
                        "3D load rendered on: " + GpuRender3D.AdapterName + " · " + GpuRender3D.WorkloadText + " (Direct3D 11 offscreen, no VSync)"));
                if (_testRes.Length > 0)
                    sb.AppendLine(L("Độ phân giải test: " + _testRes + " (vẽ " + GpuRender3D.SizeText + ", cùng số điểm ảnh theo tỉ lệ khung hiển thị)",
                        "Test resolution: " + _testRes + " (rendering " + GpuRender3D.SizeText + ", same pixel count at the display aspect ratio)"));

                var snap = GpuRender3D.GetSnapshot();
                // FPS figures come from the Direct3D snapshot when the load rendered, otherwise
                // from the WPF frame counter.
                var (fmin, fmean, fmax, frames, dur) = rendered ? FromRender(snap)
                    : (_fps.MinFps, _fps.AvgFps, _fps.MaxFps, _fps.FrameCount, _fps.Elapsed);

                string durText = FormatDuration(dur);
                sb.AppendLine(L("Chế độ: " + modeVi + " · chạy " + durText,
                    "Mode: " + modeEn + " · ran " + durText));
                if (_mode == Mode.BurnIn || _mode == Mode.Max)
                    sb.AppendLine("ℹ Đây là bài ÉP TẢI (độ ổn định + nhiệt), KHÔNG phải đo FPS. FPS thấp và chạy chậm ở mức này là bình thường, nhất là trên card yếu — không có nghĩa máy kém. Muốn ĐO FPS hãy dùng chế độ “Nhanh · 1 phút”.");
                if (rendered)
                {
                    string fmTxt = Fmt(fmin), fmeanTxt = Fmt(fmean), fmaxTxt = Fmt(fmax);
                    string onePct = Fmt(snap.OnePercentLowFps);
                    string frameCount = frames.ToString("N0", Inv);
                    string warmup = 4.0.ToString("0", Inv);
                    sb.AppendLine(L($"FPS: min {fmTxt} · TB {fmeanTxt} · max {fmaxTxt} · 1 % low {onePct} · {frameCount} khung hình (bỏ {warmup} giây khởi động)",
                        $"FPS: min {fmTxt} · avg {fmeanTxt} · max {fmaxTxt} · 1 % low {onePct} · {frameCount} frames ({warmup} s warm-up excluded)"));
                }
                else
                {
                    sb.AppendLine(L("FPS: không đo được — tải 3D Direct3D không chạy", "FPS: not measured — the Direct3D 3D load did not run")
                        + (GpuRender3D.Error.Length > 0 ? " · " + LanguageManager.Translate(GpuRender3D.Error) : ""));
                }
                string avgTxt = avgLoad.ToString("0", Inv);
                sb.AppendLine(double.IsNaN(avgLoad) ? L("Tải GPU trung bình: không đọc được", "Average GPU load: not available")
                                                    : L("Tải GPU trung bình: " + avgTxt + " %", "Average GPU load: " + avgTxt + " %"));
                if (!double.IsNaN(avgLoad) && !gpuLoaded)
                {
                    string loadPct = 50.0.ToString("0", Inv);
                    sb.AppendLine(L("⚠ GPU chưa được tải đầy (tải TB < " + loadPct + " %): không đánh giá độ ổn định khung hình. Nguyên nhân hay gặp: vẽ trên nhầm GPU (laptop Optimus: iGPU), khóa VSync, chế độ tiết kiệm pin / Battery Saver, hoặc driver hạ xung. Cắm sạc, chọn chế độ hiệu năng cao (Windows: Cài đặt › Hệ thống › Màn hình › Đồ họa) rồi chạy lại.",
                        "⚠ GPU was not fully loaded (avg load < " + loadPct + " %): frame stability is not evaluated. Common causes: rendering on the wrong GPU (Optimus laptop: iGPU), VSync lock, power saving / Battery Saver, or driver throttling. Plug in the charger, choose high performance (Windows: Settings › System › Display › Graphics) and run again."));
                }
                string tempTxt = double.IsNaN(_maxTemp) ? L("không đọc được", "not available") : _maxTemp.ToString("0.0", Inv) + " °C";
                string limitTxt = _tempThreshold.ToString("0", Inv);
                sb.AppendLine(L($"Nhiệt GPU cao nhất: {tempTxt} (ngưỡng {limitTxt} °C)" + (_tempSource.Length > 0 ? " · nguồn: " + _tempSource : ""),
                    $"Peak GPU temperature: {tempTxt} (limit {limitTxt} °C)" + (_tempSource.Length > 0 ? " · source: " + LanguageManager.Translate(_tempSource) : "")));
                sb.AppendLine(double.IsNaN(_maxVramUsed) ? L("VRAM tối đa khi test: không đọc được", "Peak VRAM during the test: not available")
                                                         : L("VRAM tối đa khi test: " + VramText(_maxVramUsed, _vramTotalAtMax), "Peak VRAM during the test: " + VramText(_maxVramUsed, _vramTotalAtMax)));
                var vend = _selectedGpu != null ? _selectedGpu.Vendor : GpuVendor.Unknown;
                sb.AppendLine(GpuVendorTelemetry.ThrottleResultLine(vend, _samples));
                if (!double.IsNaN(_maxPower))
                {
                    string powerTxt = _maxPower.ToString("0.0", Inv);
                    sb.AppendLine(L("Công suất GPU cao nhất: " + powerTxt + " W", "Peak GPU power: " + powerTxt + " W"));
                }
                else if (_powerRejected)
                    sb.AppendLine(L("Công suất GPU: — (cảm biến báo số vô lý, đã bỏ)", "GPU power: — (sensor reported an implausible value, discarded)"));
                sb.AppendLine(L("Mất context render (crash / TDR): " + (_tdr ? "CÓ" : "không"), "Render context lost (crash / TDR): " + (_tdr ? "YES" : "no")));
                sb.AppendLine(L("Lý do dừng: " + reason, "Stop reason: " + LanguageManager.Translate(reason)));

                // LoadError is set when the 3D load never became active, or when it reports an
                // error and is no longer active.
                var verdict = GpuBurnInCore.Evaluate(new VerdictInput
                {
                    Samples = _samples.ToArray(), Tdr = _tdr,
                    LoadError = !rendered || (GpuRender3D.Error.Length > 0 && !GpuRender3D.Active),
                    TempThresholdC = _tempThreshold, RanSeconds = ranSeconds,
                    AvgLoadPercent = avgLoad,
                    NvmlCapable = GpuVendorTelemetry.HasNvml(vend),
                });
                sb.AppendLine();
                string vTitle = verdict.Title;
                sb.AppendLine(verdict.Reasons.Count == 0 ? L("KẾT LUẬN: " + vTitle, "VERDICT: " + vTitle) : L("KẾT LUẬN: " + vTitle + " — " + string.Join("; ", verdict.Reasons), "VERDICT: " + vTitle + " — " + string.Join("; ", verdict.Reasons)));
                sb.AppendLine(L("Cách tính:", "How it is decided:"));
                foreach (var line in verdict.Method) sb.AppendLine("• " + line);
                sb.Append(L("ĐẠT = không TDR, không lỗi tải 3D, nhiệt dưới ngưỡng và ổn định (120 s cuối: độ dốc ≤ 0,5 °C/phút, biên độ ≤ 2 °C), xung 60 s cuối ≥ 85 % 60 s đầu (bỏ qua nếu chỉ do SW power cap). TDR / lỗi tải 3D / chạm ngưỡng nhiệt = KHÔNG ĐẠT; còn lại = CẦN XEM.",
                        "PASS = no TDR, no 3D load error, temperature below the limit and stable (last 120 s: slope ≤ 0.5 °C/min, range ≤ 2 °C), last-60 s clock ≥ 85 % of the first 60 s (ignored if only SW power cap). TDR / 3D load error / temperature limit = FAIL; otherwise = NEEDS REVIEW."));

                TxtResult.Text = sb.ToString();
                PnlResult.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TxtResult.Text = L("Lỗi tổng hợp kết quả: ", "Could not summarize the results: ") + Diag.UserReason(ex);
                PnlResult.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// NaN is shown as a dash; other values get one decimal in invariant culture.
        /// </summary>
        private static string Fmt(double v) => double.IsNaN(v) ? "—" : v.ToString("0.0", Inv);

        /// <summary>
        /// Converts bytes to GiB with one decimal; the total is appended only when it is a positive
        /// number. Example: 3221225472 bytes shows as 3.0.
        /// </summary>
        private static string VramText(double usedBytes, double totalBytes)
        {
            string used = (usedBytes / (1024.0 * 1024 * 1024)).ToString("0.0", Inv);
            if (!double.IsNaN(totalBytes) && totalBytes > 0)
                return used + " / " + (totalBytes / (1024.0 * 1024 * 1024)).ToString("0.0", Inv) + " GB";
            return used + " GB";
        }

        /// <summary>
        /// The mean is NaN until at least two frames exist, because a single frame has no interval
        /// to average.
        /// </summary>
        private static (double min, double mean, double max, int frames, TimeSpan elapsed) FromRender(GpuRender3D.Snapshot s)
            => (s.MinFps, s.FrameCount > 1 ? s.AvgFps : double.NaN, s.MaxFps, s.FrameCount, s.Elapsed);

        /// <summary>
        /// WPF frame hook: it counts frames, smooths the frame time and animates the scene.
        /// Rendering can fire more than once with the same RenderingTime, and those repeats are
        /// skipped so each frame counts once.
        /// </summary>
        private void OnRender(object? sender, EventArgs e)
        {
            try
            {
                if (e is not RenderingEventArgs re) return;
                if (re.RenderingTime == _lastRender) return;

                double dt = _lastRender == TimeSpan.Zero ? 0 : (re.RenderingTime - _lastRender).TotalMilliseconds;
                _lastRender = re.RenderingTime;
                // Exponential average: with 16 ms smoothed and a new 20 ms delta the result is
                // 16×0.9 + 20×0.1 = 16.4.
                if (dt > 0) _frameMs = _frameMs <= 0 ? dt : _frameMs * 0.9 + dt * 0.1;

                _lastFrameUtc = DateTime.UtcNow;
                _framesThisSecond++;
                _fps.AddFrame(re.RenderingTime);

                // The scene is animated only while visible, which saves work while ImgSolar covers
                // it.
                if (!_cineOn)
                    UpdateSolar(re.RenderingTime.TotalSeconds);
            }
            catch (Exception ex)
            {
                // Any exception here is treated as a lost render context; the test stops with a
                // TDR flag.
                _tdr = true;
                StopInternal(L("Lỗi render (mất context — nghi driver crash/TDR): ", "Render error (context lost — possible driver crash/TDR): ") + Diag.UserReason(ex));
            }
        }

        /// <summary>
        /// The 500 ms driver of a running test: it starts the deferred compute load, updates FPS,
        /// elapsed time and compute readouts, samples sensors, and applies the stop rules in order:
        /// lost device, render error, frame stall, temperature limit, time limit.
        /// </summary>
        private void StatTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                if (!_running) return;
                // The first active sighting also refreshes the GPU text, which adds the adapter
                // line.
                if (GpuRender3D.Active && !_renderEverActive) { _renderEverActive = true; UpdateGpuInfoText(); }

                if (_computePending && (_renderEverActive || GpuRender3D.Error.Length > 0
                                        || (DateTime.UtcNow - _startedUtc).TotalSeconds > 6.0))
                { _computePending = false; StartCompute(); }

                var snap = GpuRender3D.GetSnapshot();

                // Counters are turned into per-second rates once at least a second has passed,
                // dividing by the actual elapsed time rather than exactly 1.
                double secondElapsed = (DateTime.UtcNow - _secondStart).TotalSeconds;
                if (secondElapsed >= 1.0)
                {
                    double renderFps = _framesThisSecond / secondElapsed;
                    // Displayed FPS counts frames pushed to ImgSolar while it is shown, and WPF
                    // frames while the scene is shown.
                    _previewFps = _cineOn ? _shown / secondElapsed : renderFps;
                    _shown = 0;
                    _framesThisSecond = 0;
                    _secondStart = DateTime.UtcNow;
                    if (_renderEverActive)
                    {
                        double curFps = snap.CurrentFps;
                        _fpsHist.Add(curFps);
                        while (_fpsHist.Count > 60) _fpsHist.RemoveAt(0);
                        TxtFps.Text = curFps.ToString("0", Inv);
                    }
                    else TxtFps.Text = "—";
                    DrawSpark();
                }

                if (_renderEverActive)
                {
                    string msText = snap.FrameMs > 0 ? snap.FrameMs.ToString("0.0", Inv) : "—";
                    string shownFps = _previewFps.ToString("0", Inv);
                    TxtFrameMs.Text = L(msText + " ms/khung · " + _testRes + " · vẽ " + GpuRender3D.SizeText + " · hiển thị " + shownFps + " FPS",
                                        msText + " ms/frame · " + _testRes + " · rendering " + GpuRender3D.SizeText + " · displayed " + shownFps + " FPS");
                    var (rmin, rmean, rmax, rframes, rdur) = FromRender(snap);
                    string rminTxt = Fmt(rmin), rmeanTxt = Fmt(rmean), rmaxTxt = Fmt(rmax), onePctTxt = Fmt(snap.OnePercentLowFps);
                    TxtFpsMinMax.Text = L("Min / TB / Max: " + rminTxt + " / " + rmeanTxt + " / " + rmaxTxt + " · 1 % low " + onePctTxt,
                                          "Min / Avg / Max: " + rminTxt + " / " + rmeanTxt + " / " + rmaxTxt + " · 1 % low " + onePctTxt);
                }
                else
                {
                    TxtFrameMs.Text = GpuRender3D.Error.Length > 0 ? L("Tải 3D không chạy — không có số FPS", "3D load not running — no FPS")
                                                                    : L("Đang khởi động tải 3D…", "Starting the 3D load…");
                    TxtFpsMinMax.Text = "Min / TB / Max: — / — / —";
                    if (GpuRender3D.Error.Length > 0) TxtStatus.Text = "⚠ Tải 3D Direct3D không chạy: " + GpuRender3D.Error;
                }

                var elapsed = DateTime.UtcNow - _startedUtc;
                string elapsedTxt = FormatDuration(elapsed);
                string cap = _durationSeconds > 0 ? " / " + FormatDuration(TimeSpan.FromSeconds(_durationSeconds)) : "";
                TxtElapsed.Text = elapsedTxt + cap;

                if (_mode == Mode.Max)
                {
                    var (cmin, _, cmax) = GpuStress.FpsStats;
                    string compGps = GpuStress.FramesPerSecond.ToString("N0", Inv) + " lô/s (min " + cmin.ToString("N0", Inv) + ")";
                    TxtCompute.Text = GpuStress.Active && GpuStress.FramesPerSecond > 0 ? compGps
                        : GpuStress.Error.Length > 0 ? GpuStress.Error : GpuStress.Status;
                }

                // Sampling adds to the running statistics and returns the current temperature for
                // the auto-stop check below.
                double? temp = SampleSensors(true, elapsed);

                if (_renderEverActive && GpuRender3D.DeviceLost)
                { _tdr = true; StopInternal("Tải 3D Direct3D: " + GpuRender3D.Error); return; }
                // A load that was active and has stopped with an error ends the test without the
                // TDR flag.
                if (_renderEverActive && !GpuRender3D.Active && GpuRender3D.Error.Length > 0)
                { StopInternal("Tải 3D Direct3D dừng: " + GpuRender3D.Error); return; }

                // The stall check is skipped while minimized, because WPF stops raising frames
                // then and the gap would look like a hang.
                if (WindowState != WindowState.Minimized && _lastFrameUtc != DateTime.MinValue)
                {
                    if ((DateTime.UtcNow - _lastFrameUtc).TotalSeconds > 5.0)
                    { _tdr = true; StopInternal("Không có khung hình > 5 giây (nghi driver crash / TDR) — GPU/driver không ổn định dưới tải."); return; }
                }

                if (temp.HasValue && GpuBurnInCore.ShouldAutoStop(temp.Value, _tempThreshold))
                {
                    StopInternal("Tự dừng: nhiệt GPU " + temp.Value.ToString("0.0", Inv) + " °C ≥ ngưỡng " + _tempThreshold.ToString("0", Inv) + " °C — kiểm tra tản nhiệt.");
                    return;
                }
                // Duration is checked last, so a temperature or device stop in the same tick takes
                // precedence in the reason.
                if (_durationSeconds > 0 && elapsed.TotalSeconds >= _durationSeconds)
                    StopInternal("Hết thời gian (" + FormatDuration(TimeSpan.FromSeconds(_durationSeconds)) + ").");
            }
            catch (Exception ex) { TxtStatus.Text = L("Lỗi cập nhật số đo: ", "Could not update the readings: ") + Diag.UserReason(ex); }
        }

        /// <summary>
        /// Sparkline: x spreads 60 slots across the width, and y scales to the larger of 30 and
        /// 1.15× the peak, with a 3 px margin. Example: height 40, max 100 and 50 FPS give y = 40 −
        /// 3 − 34×0.5 = 20.
        /// </summary>
        private void DrawSpark()
        {
            double w = Math.Max(10, FpsSparkHost.ActualWidth), h = Math.Max(10, FpsSparkHost.ActualHeight);
            double max = Math.Max(30, _fpsHist.DefaultIfEmpty(0).Max() * 1.15);
            var pts = new PointCollection();
            for (int i = 0; i < _fpsHist.Count; i++)
                pts.Add(new Point(w * i / 59.0, h - 3 - (h - 6) * _fpsHist[i] / max));
            FpsSpark.Points = pts;
        }

        /// <summary>
        /// One sensor reading published by the sensor thread; null fields mean the reading was
        /// unavailable.
        /// </summary>
        private sealed class SensorSample
        {
            public double? Temp, Load, Power, CpuTemp, CpuLoad, CoreMhz, MemMhz, WinLoad;
            public bool LoadIsNvml;
            /// <summary>
            /// Default temperature source label; ReadSensors replaces it when a fallback source is
            /// used.
            /// </summary>
            public string TempSrc = "cảm biến GPU";
            public GpuVendorTelemetry.Source LoadSrc = GpuVendorTelemetry.Source.None;
            public GpuVendorTelemetry.Source PowerSrc = GpuVendorTelemetry.Source.None;
            public GpuVendor Vendor;
            public double? VramUsed, VramTotal;
            public ulong? Throttle;
            public bool PowerRejected;
        }

        // We only read in here; the WPF-bound UI update stays on the UI thread (see SampleSensors).
        private void SensorLoop()
        {
            // Each pass reads all sensors, publishes the result and sleeps for the rest of 500 ms.
            // Read errors are logged and leave the previous sample in place.
            while (!_sensorStop)
            {
                long loopStart = Environment.TickCount64;
                try { _sensor = ReadSensors(); }
                catch (Exception ex) { Diag.Silent("GpuBurnIn.SensorLoop", ex); }
                long elapsed = Environment.TickCount64 - loopStart;
                // A pass over 1.5 s is logged with its timing breakdown, at most once every 30 s.
                if (elapsed > 1500 && Environment.TickCount64 - _slowWarnTick > 30000)
                {
                    _slowWarnTick = Environment.TickCount64;
                    Diag.Log("GpuBurnIn", "Info", "Vòng đọc cảm biến chậm: " + elapsed + " ms (" + _lastReadBreakdown + ")", null);
                }
                // 500 ms target including the read time, so a slow NVML/PDH probe
                // doesn't add its own time on top of a full 500 ms sleep.
                int rest = 500 - (int)elapsed;
                if (rest > 0) Thread.Sleep(rest);
            }
            // The native handles are created on this thread during reads, so they are disposed
            // here after the loop ends rather than from the UI thread.
            try { _gpuEng?.Dispose(); _gpuEng = null; } catch { }
            try { _nvmlOwn?.Dispose(); _nvmlOwn = null; } catch { }
            try { _vramPdh?.Dispose(); _vramPdh = null; } catch { }
        }

        /// <summary>
        /// Reads the device's LocationInformation registry value under the Enum key for its PnP id;
        /// any missing key, value or error gives an empty string.
        /// </summary>
        private static string ReadPnpLocation(string pnp)
        {
            if (string.IsNullOrWhiteSpace(pnp)) return "";
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnp, false);
                return k?.GetValue("LocationInformation") as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Runs on the sensor thread and builds one SensorSample. NVML is read first for NVIDIA
        /// cards, then the generic GPU sample and the Windows engine counter. Vendor rules resolve
        /// temperature and load, then come fallbacks for temperature, clocks, VRAM and CPU
        /// readings. Each stage catches its own errors, so one failing source does not blank the
        /// others.
        /// </summary>
        private SensorSample ReadSensors()
        {
            // _selectedGpu is read once, so every stage uses the same GPU even if the UI changes
            // it during the pass.
            var selected = _selectedGpu;

            long sw0 = Environment.TickCount64;
            NvmlTelemetryData? own = null;
            if (selected is not null && selected.Vendor == GpuVendor.Nvidia)
            {
                try
                {
                    // The PCI bus id is resolved once per selection; an empty string means it
                    // could not be derived and NVML is skipped until the selection changes.
                    if (_nvmlPci == null)
                        _nvmlPci = NvmlPciBusIdFromLocation(ReadPnpLocation(selected.PnpDeviceId)) ?? "";
                    if (_nvmlPci.Length > 0)
                    {
                        // A failed initialization is retried at most every 30 s, and the failed
                        // instance is disposed at once.
                        if (_nvmlOwn == null && GpuVendorTelemetry.NvmlRetryDue(Environment.TickCount64, _nvmlInitFailTick, 30000))
                        {
                            var fresh = new NvmlTelemetryService();
                            if (fresh.Initialize()) { _nvmlOwn = fresh; _nvmlInitFailTick = 0; }
                            else { fresh.Dispose(); _nvmlInitFailTick = Environment.TickCount64; }
                        }
                        var od = _nvmlOwn?.Read(_nvmlPci);
                        // Only an error-free NVML read is used; errors are logged at most every 30
                        // s.
                        if (od is not null && string.IsNullOrEmpty(od.Error)) own = od;
                        else if (Environment.TickCount64 - _nvmlWarnTick > 30000)
                        {
                            _nvmlWarnTick = Environment.TickCount64;
                            Diag.Log("GpuBurnIn", "Info", "NVML đọc lỗi (" + _nvmlPci + "): " + (od is null ? "chưa khởi tạo" : od.Error));
                        }
                    }
                }
                catch (Exception ex) { Diag.Silent("GpuBurnIn.Nvml", ex); }
            }
            long swNvml = Environment.TickCount64;

            var info = GpuInfoService.GetGpuSample(selected?.Name, selected?.Vendor ?? GpuVendor.Unknown);
            long swSample = Environment.TickCount64;

            var vend = selected?.Vendor ?? GpuVendor.Unknown;
            var s = new SensorSample { Temp = info.TemperatureC, Load = info.LoadPercent, Power = info.PowerWatts, PowerRejected = info.PowerRejected,
                PowerSrc = GpuVendorTelemetry.PowerSourceFrom(info.PowerSource), Vendor = vend };
            double? nvTempLive = null;
            // When this window's NVML read has no temperature, the recent shared NVML reading for
            // the GPU name serves as a second live source.
            if (GpuVendorTelemetry.HasNvml(vend))
            {
                if ((own?.TemperatureC) is null)
                {
                    try
                    {
                        if (NvmlTelemetryService.TryGetRecent(selected!.Name, out var nd0) && nd0 is not null)
                            nvTempLive = nd0.TemperatureC;
                    }
                    catch { }
                }
            }
            s.Temp = GpuVendorTelemetry.ResolveTemp(vend, own?.TemperatureC, nvTempLive, info.TemperatureC).Temp;
            // NVML power is trusted only in [0, 1000) W; it then replaces the generic reading and
            // clears any rejection flag.
            if (own?.CurrentPowerWatts is double nvP && nvP >= 0 && nvP < 1000)
            {
                s.Power = nvP;
                s.PowerRejected = false;
                s.PowerSrc = GpuVendorTelemetry.Source.Nvml;
            }
            // With no power value, the source is cleared, so the tooltip does not name a source
            // that gave nothing.
            if (!s.Power.HasValue) s.PowerSrc = GpuVendorTelemetry.Source.None;
            try
            {
                _gpuEng ??= new GpuEngineUtil();
                var w3d = _gpuEng.Read3D(selected is not null ? selected.AdapterLuid : 0);
                if (!double.IsNaN(w3d)) s.WinLoad = w3d;
            }
            catch { }
            long swGpuEng = Environment.TickCount64;
            // Per-stage timings for the slow-loop log.
            _lastReadBreakdown = "nvml " + (swNvml - sw0) + " ms, sample " + (swSample - swNvml) + " ms, engine " + (swGpuEng - swSample) + " ms";
            double? nvLoadLive = null;
            if (GpuVendorTelemetry.HasNvml(vend))
            {
                try
                {
                    // NVML load from this window's read is preferred, then the shared recent
                    // reading.
                    if ((own?.GpuUtilPercent) is double ou) { nvLoadLive = ou; }
                    else if (NvmlTelemetryService.TryGetRecent(selected!.Name, out var nd) && nd?.GpuUtilPercent is double u0)
                        nvLoadLive = u0;
                }
                catch { }
            }
            var lp = GpuVendorTelemetry.ResolveLoad(vend, nvLoadLive, s.Load, s.WinLoad);
            s.Load = lp.Pct;
            s.LoadSrc = lp.Src;
            // Set when an NVIDIA card's load came from NVML or the LHM sensor; SampleSensors then
            // shows the tooltip comparing it with the Windows counter.
            s.LoadIsNvml = vend == GpuVendor.Nvidia && (lp.Src == GpuVendorTelemetry.Source.Nvml || lp.Src == GpuVendorTelemetry.Source.Lhm);

            // NaN is treated like a missing reading, so the fallbacks below run.
            if (s.Temp is null || double.IsNaN(s.Temp.Value))
            {
                s.Temp = null;
                try
                {
                    var svc = App.Sensors;
                    var tileReading = svc?.GetGpuTileTemperature();
                    // The tile reading is used only when it is live (available, not asleep, not a
                    // last-known value) and within 0..150 °C.
                    bool tileOk = tileReading != null && tileReading.Available
                        && !tileReading.Asleep && !tileReading.HasLastKnown
                        && tileReading.Celsius > 0 && tileReading.Celsius < 150;
                    var fallback = GpuVendorTelemetry.ChooseTempFallback(
                        selected is not null && selected.IsDiscrete, selected?.Name, tileOk,
                        tileReading is not null && tileReading.Discrete,
                        tileReading?.Name);
                    if (fallback == GpuVendorTelemetry.TempFallback.Tile)
                    {
                        s.Temp = tileReading!.Celsius;
                        // A tile detail starting with ≈ marks an estimate from the CPU package and
                        // gets that label; otherwise the detail or a generic label is used.
                        s.TempSrc = (tileReading.Detail ?? "").StartsWith("≈")
                            ? "≈ CPU Package (iGPU chung chip)"
                            : string.IsNullOrEmpty(tileReading.Detail) ? "cảm biến GPU" : tileReading.Detail;
                    }
                    else if (fallback == GpuVendorTelemetry.TempFallback.CpuPackage && selected is not null
                        && svc != null && svc.TryGetCpuTemperature(out double ct, out _) && ct > 0 && ct < 150)
                    {
                        s.Temp = ct;
                        s.TempSrc = "≈ CPU Package (iGPU chung chip)";
                    }
                }
                catch { }
            }

            try
            {
                var latest = App.Sensors?.Latest;
                if (latest is not null && selected is not null && !string.IsNullOrWhiteSpace(selected.Name))
                {
                    // Clock sensors are matched to the GPU when either name contains the other,
                    // ignoring case.
                    var clocks = latest.Where(x => x != null && x.Kind == SensorKind.Clock
                        && ((x.HardwareType ?? "").StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.Hardware))
                        && (x.Hardware.IndexOf(selected.Name, StringComparison.OrdinalIgnoreCase) >= 0
                            || selected.Name.IndexOf(x.Hardware, StringComparison.OrdinalIgnoreCase) >= 0))
                        .ToList();
                    var core = clocks.FirstOrDefault(x => string.Equals(x.Name, "GPU Core", StringComparison.OrdinalIgnoreCase));
                    var mem = clocks.FirstOrDefault(x => string.Equals(x.Name, "GPU Memory", StringComparison.OrdinalIgnoreCase));
                    // Clocks outside plausible ranges (core under 10 GHz, memory under 40 GHz) are
                    // dropped.
                    if (core != null && core.Value > 0 && core.Value < 10000) s.CoreMhz = core.Value;
                    if (mem != null && mem.Value > 0 && mem.Value < 40000) s.MemMhz = mem.Value;
                }
            }
            catch { }

            try
            {
                if (selected is not null && selected.Vendor == GpuVendor.Nvidia
                    && NvmlTelemetryService.TryGetRecent(selected.Name, out var nd) && nd is not null)
                {
                    // Throttle reasons and VRAM come from the shared recent NVML reading, and its
                    // graphics clock fills in when no sensor clock was found.
                    s.Throttle = nd.ThrottleReasons;
                    if (nd.MemoryUsedBytes.HasValue && nd.MemoryTotalBytes.HasValue)
                    {
                        s.VramUsed = nd.MemoryUsedBytes.Value;
                        s.VramTotal = nd.MemoryTotalBytes.Value;
                    }
                    if (s.CoreMhz == null && nd.GraphicsClockMhz is double gc && gc > 0 && gc < 10000) s.CoreMhz = gc;
                }
            }
            catch { }
            try
            {
                // PDH is used for VRAM only when NVML gave none and the adapter has a LUID.
                // Integrated GPUs count dedicated plus shared memory, and the total is set only
                // for discrete cards with a known size.
                if (s.VramUsed == null && selected is not null && selected.AdapterLuid != 0)
                {
                    if (!_vramPdhTried)
                    {
                        _vramPdhTried = true;
                        var pdh = new PdhGpuMemoryCounter();
                        if (pdh.Initialize()) _vramPdh = pdh;
                        else pdh.Dispose();
                    }
                    if (_vramPdh != null && _vramPdh.Sample().TryGetValue(selected.AdapterLuid, out var gm))
                    {
                        s.VramUsed = selected.IsDiscrete ? gm.DedicatedUsedBytes : (double)gm.DedicatedUsedBytes + gm.SharedUsedBytes;
                        if (selected.IsDiscrete && selected.VramBytes > 0) s.VramTotal = selected.VramBytes;
                    }
                }
            }
            catch { }

            try
            {
                var svc = App.Sensors;
                if (svc != null)
                {
                    // CPU temperature is accepted only in 0..150 °C, and CPU load only when it is
                    // a non-negative number.
                    if (svc.TryGetCpuTemperature(out double cTemp, out _) && cTemp > 0 && cTemp < 150)
                        s.CpuTemp = cTemp;
                    double cLoad = svc.CpuLoad;
                    if (!double.IsNaN(cLoad) && cLoad >= 0) s.CpuLoad = cLoad;
                }
            }
            catch { }

            return s;
        }

        /// <summary>
        /// Applies the latest published sample on the UI thread. While running it updates peaks,
        /// the load average and the sample list; in every case it refreshes the readouts and
        /// charts. With no sample yet it returns null and changes nothing.
        /// </summary>
        private double? SampleSensors(bool running, TimeSpan elapsed)
        {
            var s = _sensor;
            if (s is null) return null;

            var temp = s.Temp; var load = s.Load; var power = s.Power; var cpuTemp = s.CpuTemp; var cpuLoad = s.CpuLoad;
            var tempSrc = s.TempSrc;
            if (running)
            {
                if (s.PowerRejected && power is null) _powerRejected = true;
                // Load is averaged only once the 3D load is active or after 5 s, so idle readings
                // at startup do not pull the average down.
                if (load is not null && !double.IsNaN(load.Value) && (_renderEverActive || elapsed.TotalSeconds >= 5.0))
                { _loadSum += Math.Max(0, Math.Min(100, load.Value)); _loadN++; }
                if (temp is not null) _tempSource = tempSrc;
                if (temp is not null && (double.IsNaN(_maxTemp) || temp.Value > _maxTemp)) _maxTemp = temp.Value;
                if (power is not null && !double.IsNaN(power.Value) && (double.IsNaN(_maxPower) || power.Value > _maxPower)) _maxPower = power.Value;
                if (s.VramUsed is not null && (double.IsNaN(_maxVramUsed) || s.VramUsed.Value > _maxVramUsed))
                {
                    _maxVramUsed = s.VramUsed.Value;
                    _vramTotalAtMax = s.VramTotal ?? double.NaN;
                }
                // A sample is stored on every tick, with NaN for a missing temperature or clock,
                // so the series keeps one entry per tick.
                _samples.Add(new BurnSample(elapsed.TotalSeconds,
                    temp ?? double.NaN, s.CoreMhz ?? double.NaN, s.Throttle));
            }

            TxtTemp.Text = temp is null ? "—" : temp.Value.ToString("0", Inv) + " °C";
            // Red from 5 °C below the limit, amber from 75 °C, otherwise green. Example: with a 90
            // °C limit, 86 °C shows red.
            TxtTemp.Foreground = temp is null ? WpfBrushes.White
                : temp.Value >= _tempThreshold - 5 ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
                : temp.Value >= 75 ? new SolidColorBrush(Color.FromRgb(251, 191, 36))
                : new SolidColorBrush(Color.FromRgb(74, 222, 128));

            TxtLoad.Text = load is null ? "—" : load.Value.ToString("0", Inv) + " %";
            TxtLoad.ToolTip = s.LoadIsNvml
                ? L("Nguồn: NVML (như nvidia-smi utilization.gpu). Bộ đếm Windows / Task Manager: " + (s.WinLoad.HasValue ? s.WinLoad.Value.ToString("0", Inv) + " %" : "—") + " — Windows (HAGS) đếm thiếu khi gói lệnh dài, nên bài ép nặng có thể hiện thấp hơn dù card chạy hết công suất.",
                    "Source: NVML (same as nvidia-smi utilization.gpu). Windows counter / Task Manager: " + (s.WinLoad.HasValue ? s.WinLoad.Value.ToString("0", Inv) + " %" : "—") + " — Windows (HAGS) under-counts long command packets, so a heavy stress test can read lower even when the card runs flat out.")
                : s.LoadSrc == GpuVendorTelemetry.Source.Lhm
                    ? L("Nguồn: cảm biến GPU (LHM) — bộ đếm Windows không đọc được.", "Source: GPU sensor (LHM) — the Windows counter is not available.")
                    : L("Nguồn: bộ đếm Windows (như Task Manager).", "Source: Windows counter (same as Task Manager).");
            // The load tile relabels only when a real source differs from the one shown.
            if (s.LoadSrc != GpuVendorTelemetry.Source.None && s.LoadSrc != _lblLoadSrc)
                SetLoadLabel(s.LoadSrc);
            TxtPower.Text = power is null ? "—" : power.Value.ToString("0", Inv) + " W";
            TxtPower.ToolTip = GpuVendorTelemetry.PowerTooltip(s.PowerSrc);
            TxtCoreClock.Text = s.CoreMhz is null ? "—" : s.CoreMhz.Value.ToString("0", Inv) + " MHz";
            TxtMemClock.Text = s.MemMhz is null ? "—" : s.MemMhz.Value.ToString("0", Inv) + " MHz";
            TxtVram.Text = s.VramUsed is null ? "—" : VramText(s.VramUsed.Value, s.VramTotal ?? double.NaN);
            var hudVend = s.Vendor;
            string throttleText = GpuVendorTelemetry.DescribeThrottleHud(hudVend, s.Throttle);
            TxtThrottle.Text = L("Giảm xung: " + throttleText, "Clock reduction: " + throttleText);
AddChartSample(temp, load, tempSrc, cpuTemp, cpuLoad);
            return temp;
        }

        /// <summary>
        /// Idle readouts; the statistics stay untouched because running is passed as false.
        /// </summary>
        private void IdleSensorTimer_Tick(object? sender, EventArgs e)
        {
            if (_running) return;
            try { SampleSensors(false, TimeSpan.Zero); }
            catch (Exception ex) { Diag.Silent("GpuBurnIn.IdleSensors", ex); }
        }

        /// <summary>
        /// Adds readings to the charts and updates the inline value texts. The fresh flag reports
        /// that the series was just created, and only then is it colored for the theme. Errors are
        /// swallowed so charting never breaks sampling.
        /// </summary>
        private void AddChartSample(double? temp, double? load, string tempSrc, double? cpuTemp, double? cpuLoad)
        {
            try
            {
                if (temp is not null)
                {
                    TempChart.Add(SerTemp, temp.Value, out bool fresh);
                    if (fresh)
                    {
                        var s = TempChart.Series.First(x => x.Name == SerTemp);
                        s.Color = ThemeManager.IsDark ? Color.FromRgb(248, 113, 113) : Color.FromRgb(220, 38, 38);
                        s.Fill = true;
                    }
                }
                if (cpuTemp is not null && !double.IsNaN(cpuTemp.Value))
                {
                    TempChart.Add(SerCpuTemp, cpuTemp.Value, out bool cf);
                    if (cf)
                        TempChart.Series.First(x => x.Name == SerCpuTemp).Color =
                            ThemeManager.IsDark ? Color.FromRgb(251, 191, 36) : Color.FromRgb(217, 119, 6);
                }
                if (load is not null && !double.IsNaN(load.Value))
                {
                    // Load values are clamped to 0..100 before charting, like in the average.
                    LoadChart.Add(SerLoad, Math.Max(0, Math.Min(100, load.Value)), out bool fresh);
                    if (fresh)
                    {
                        var s = LoadChart.Series.First(x => x.Name == SerLoad);
                        s.Color = ThemeManager.IsDark ? Color.FromRgb(96, 165, 250) : Color.FromRgb(37, 99, 235);
                        s.Fill = true;
                    }
                }
                if (cpuLoad is not null && !double.IsNaN(cpuLoad.Value))
                {
                    LoadChart.Add(SerCpuLoad, Math.Max(0, Math.Min(100, cpuLoad.Value)), out bool cf);
                    if (cf)
                        LoadChart.Series.First(x => x.Name == SerCpuLoad).Color =
                            ThemeManager.IsDark ? Color.FromRgb(52, 211, 153) : Color.FromRgb(5, 150, 105);
                }

                TempChart.InvalidateVisual();
                LoadChart.InvalidateVisual();

                string tempVal = temp.HasValue ? temp.Value.ToString("0.0", Inv) : "";
                string maxTxt = Fmt(_maxTemp);
                string limitTxt = _tempThreshold.ToString("0", Inv);
                RunTempVal.Text = temp.HasValue
                    ? _running
                        ? L($"— {tempVal} °C (cao nhất {maxTxt}) · ngưỡng tự dừng {limitTxt} °C",
                            $"— {tempVal} °C (max {maxTxt}) · auto-stop at {limitTxt} °C")
                        : L($"— {tempVal} °C · ngưỡng tự dừng {limitTxt} °C",
                            $"— {tempVal} °C · auto-stop at {limitTxt} °C")
                    : L("— không đọc được nhiệt GPU", "— GPU temperature unavailable");
                RunCpuTempVal.Text = cpuTemp.HasValue && !double.IsNaN(cpuTemp.Value)
                    ? "— " + cpuTemp.Value.ToString("0.0", Inv) + " °C" : "— n/a";
                RunLoadVal.Text = load.HasValue && !double.IsNaN(load.Value)
                    ? "— " + Math.Max(0, Math.Min(100, load.Value)).ToString("0", Inv) + " %"
                    : L("— không đọc được tải GPU", "— GPU load unavailable");
                RunCpuLoadVal.Text = cpuLoad.HasValue && !double.IsNaN(cpuLoad.Value)
                    ? "— " + Math.Max(0, Math.Min(100, cpuLoad.Value)).ToString("0", Inv) + " %" : "— n/a";
            }
            catch { }
        }

        /// <summary>
        /// Duration from the combo Tag, in seconds; 600 when nothing parses.
        /// </summary>
        private double ReadDurationSeconds()
        {
            if (CmbDuration.SelectedItem is ComboBoxItem { Tag: string tag }
                && double.TryParse(tag, NumberStyles.Float, Inv, out double v))
                return v;
            return 600;
        }

        /// <summary>
        /// Temperature limit from the combo Tag; 90 °C when nothing parses.
        /// </summary>
        private double ReadTempThreshold()
        {
            if (CmbTempThreshold.SelectedItem is ComboBoxItem { Tag: string tag }
                && double.TryParse(tag, NumberStyles.Float, Inv, out double v))
                return v;
            return 90;
        }

        /// <summary>
        /// Summary line and burn-in subtitle from the current options. Example: 1800 s shows as 30
        /// min, and 0 or less shows as running until Stop.
        /// </summary>
        private void UpdateOptionSummary()
        {
            try
            {
                double sec = ReadDurationSeconds();
                string durMin = (sec / 60d).ToString("0", Inv);
                string durTxt = sec <= 0 ? L("đến khi Dừng", "until Stop") : L(durMin + " phút", durMin + " min");
                var (tw, th) = ReadTestRes();
                string gpuName = _selectedGpu is not null ? _selectedGpu.Name : L("GPU tự chọn", "Auto GPU");
                string threshold = ReadTempThreshold().ToString("0", Inv);
                RunOptSummary.Text = L(
                    $"  ·  {tw}×{th} · {gpuName} · ngưỡng {threshold} °C · {durTxt}",
                    $"  ·  {tw}×{th} · {gpuName} · limit {threshold} °C · {durTxt}");
                TxtBurnSub.Text = sec <= 0
                    ? L("Chạy đến khi bấm Dừng — kiểm tra nhiệt, hạ xung, treo", "Runs until you press Stop — checks heat, throttling, hangs")
                    : L("Chạy " + durTxt + " — kiểm tra nhiệt, hạ xung, treo", "Runs " + durTxt + " — checks heat, throttling, hangs");
            }
            catch { }
        }

        /// <summary>
        /// Ignored before load, because restoring saved options fires selection events during
        /// construction. A test resolution change is saved and refreshes the GPU text that shows
        /// it.
        /// </summary>
        private void Options_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            UpdateOptionSummary();
            if (sender == CmbTestRes)
            {
                UpdateGpuInfoText();
                if (CmbTestRes.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag)
                    AppSettings.GpuTestRes = tag;
            }
        }

        /// <summary>
        /// The PCI bus id is cleared before the running check, so the sensor thread re-resolves it
        /// for whichever GPU _selectedGpu holds. While running, the selection, scale and scene are
        /// left as they are.
        /// </summary>
        private void CmbGpu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _nvmlPci = null;
            if (_running) return;
            _selectedGpu = SelectedGpu();
            _scale = LoadScaleForTier(_selectedGpu?.Tier ?? GpuTier.Unknown);
            UpdateGpuInfoText();
            if (_wpfScene) RebuildScene();
            if (IsLoaded) UpdateOptionSummary();
        }

        /// <summary>
        /// Resizes the window to a "WxH" Tag; skipped before load and in fullscreen, where the size
        /// is fixed by maximizing.
        /// </summary>
        private void CmbResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!IsLoaded || ChkFullscreen.IsChecked == true) return;
                if (CmbResolution.SelectedItem is ComboBoxItem it && it.Tag is string tag && tag.Contains("x"))
                {
                    string[] parts = tag.Split('x');
                    if (double.TryParse(parts[0], NumberStyles.Float, Inv, out double w)
                        && double.TryParse(parts[1], NumberStyles.Float, Inv, out double h))
                    {
                        WindowState = WindowState.Normal;
                        Width = w;
                        Height = h;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fullscreen is a borderless maximized window; turning it off restores a normal bordered
        /// window.
        /// </summary>
        private void ChkFullscreen_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ChkFullscreen.IsChecked == true)
                {
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Normal;
                }
            }
            catch { }
        }

        private void ChkHeavyEffect_Changed(object sender, RoutedEventArgs e) => ApplyHeavyEffect();

        /// <summary>
        /// Esc stops a running test first, otherwise leaves fullscreen, otherwise closes. F11
        /// toggles fullscreen, and 1, 2 and 3 start the modes only when no test is running.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (_running) StopInternal("Người dùng bấm Esc");
                else if (ChkFullscreen.IsChecked == true) ChkFullscreen.IsChecked = false;
                else Close();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F11)
            {
                ChkFullscreen.IsChecked = !(ChkFullscreen.IsChecked == true);
                e.Handled = true;
                return;
            }
            if (!_running && (e.Key == Key.D1 || e.Key == Key.NumPad1)) { StartMode(Mode.Quick); e.Handled = true; return; }
            if (!_running && (e.Key == Key.D2 || e.Key == Key.NumPad2)) { StartMode(Mode.BurnIn); e.Handled = true; return; }
            if (!_running && (e.Key == Key.D3 || e.Key == Key.NumPad3)) { StartMode(Mode.Max); e.Handled = true; return; }
        }
    }
}

/*
 * Draws seasonal particle effects (snow, petals, rising light spots, falling leaves) into one
 * non-interactive DrawingVisual layered over the card. Configure stores the season, theme and
 * scale, rebuilds the brushes when the season or theme changes, reseeds the particles when the
 * season changes, and draws a frame. The caller animates it by calling StepAndRender with a time
 * step. RenderStaticFrame redraws the current positions without moving anything. Particles live in
 * a fixed 24-slot array, and only the first N slots are moved and drawn, where N depends on the
 * season, card height, scale mode and power density. A particle that leaves the card is rebuilt in
 * the same slot by its season's factory.
 */
using System;
using System.Windows;
using System.Windows.Media;
using AirFlyout.Services;

namespace AirFlyout.Controls;

/// <summary>
/// HUD 内置季节氛围渲染层。按当前解析出的季节（Off 时清空）在卡片内绘制粒子效果：
///   冬 (Winter): 六臂晶体雪花、椭圆散景雪片、小雪点，以及顶部星形闪光
///   春 (Spring): 樱花花瓣飘落与翻动
///   夏 (Summer): 向上漂浮的暖色散景光点
///   秋 (Autumn): 枫叶飘落摆动
/// </summary>
public sealed class SeasonalEffectHost : FrameworkElement
{
    /// <summary>
    /// Capacity of the particle and transform arrays. GetActiveParticleCount clamps the drawn count
    /// to this value, so a season base count above 24 is cut down to 24.
    /// </summary>
    private const int MaxParticles = 24;

    /// <summary>
    /// Running total of every positive dt passed to StepAndRender. Only the winter glint twinkle
    /// reads it, so static frames leave the glints unchanged.
    /// </summary>
    private double _elapsedTime;
    /// <summary>
    /// Set once _particles has been seeded, either by Configure or by the first usable size change.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set only for winter, where it paints the elongated bokeh flakes. RebuildPalette resets it to
    /// null for every other season.
    /// </summary>
    private Brush? _bokehSnowBrush;
    private Brush? _topRimBrush;
    /// <summary>
    /// Null for winter. The spring, summer and autumn palettes set it, and it is drawn along the
    /// bottom edge.
    /// </summary>
    private Brush? _bottomGlowBrush;

    /// <summary>
    /// The only visual child. Each render replaces its whole content through RenderOpen.
    /// </summary>
    private readonly DrawingVisual _visual = new();
    private readonly Particle[] _particles = new Particle[MaxParticles];
    /// <summary>
    /// One reusable transform per particle slot. Its Matrix is overwritten just before each push,
    /// so no transform object is allocated per frame.
    /// </summary>
    private readonly MatrixTransform[] _particleTransforms = new MatrixTransform[MaxParticles];
    private readonly MatrixTransform[] _glintTransforms = new MatrixTransform[4];
    
    /// <summary>
    /// The fixed seed gives the same particle layouts whenever the same sequence of calls is made.
    /// </summary>
    private readonly Random _rng = new(20261209); 

    /// <summary>
    /// While this is Off, Configure clears the visual, and the render, show and size-change paths
    /// return at once.
    /// </summary>
    private HudSeasonalMode _activeSeason = HudSeasonalMode.Off;
    public HudSeasonalMode ActiveSeason => _activeSeason;

    private bool _isDark = true;
    private double _scaleDensity = 1.0;
    private double _powerDensity = 1.0;
    /// <summary>
    /// Indexed by Particle.Bucket. It stays empty until the first palette build, and StepAndRender
    /// draws nothing while it is empty.
    /// </summary>
    private Brush[] _bucketBrushes = Array.Empty<Brush>();
    private Brush[] _glintBrushes = Array.Empty<Brush>();
    private Pen[] _crystalPens = Array.Empty<Pen>();

    public SeasonalEffectHost()
    {
        // The visual must be registered as a child, and also exposed through VisualChildrenCount
        // and GetVisualChild, or it is never rendered.
        AddVisualChild(_visual);
        for (var i = 0; i < MaxParticles; i++) _particleTransforms[i] = new MatrixTransform();
        for (var i = 0; i < 4; i++) _glintTransforms[i] = new MatrixTransform();
        // The overlay never takes mouse input, so clicks reach the card beneath it.
        IsHitTestVisible = false;
        // Keeps particles inside the card after a resize and seeds them if layout arrives after
        // Configure.
        SizeChanged += (_, _) => OnHostSizeChanged();
    }

    protected override int VisualChildrenCount => 1;
    /// <summary>
    /// There is exactly one child, so the index is ignored.
    /// </summary>
    protected override Visual GetVisualChild(int index) => _visual;

    private static Geometry CreateFrozenGeometry(string data)
    {
        // Parses path markup. Freezing makes the geometry immutable, so the static fields can
        // share it across every instance.
        Geometry geo = Geometry.Parse(data);
        geo.Freeze();
        return geo;
    }

    // 6 角均分晶体雪花：每臂一根主干加两对侧枝，用做晶体雪花图样。
    private static Geometry BuildCrystalSnowflake(double radius)
    {
        // Builds a unit-radius flake that is later scaled by each particle's Size. Each of the six
        // arms sits at i times 60 degrees and carries branches at 46% and 75% of its length. Inner
        // branches are 0.34 of the radius long and outer ones 0.24, and each splays 0.92 rad to
        // either side of the arm. For arm 0, the inner branches run from (0.46, 0) to about
        // (0.666, ±0.270). That makes 30 open figures in all.
        StreamGeometry geo = new StreamGeometry();
        using (StreamGeometryContext ctx = geo.Open())
        {
            for (var i = 0; i < 6; i++)
            {
                var angle = i * Math.PI / 3.0;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);

                // Not filled and not closed, so the figure is only visible when drawn with a pen.
                ctx.BeginFigure(new Point(0, 0), false, false);
                ctx.LineTo(new Point(cos * radius, sin * radius), true, false);

                foreach (var frac in new[] { 0.46, 0.75 })
                {
                    var px = cos * radius * frac;
                    var py = sin * radius * frac;
                    var lw = radius * (frac < 0.6 ? 0.34 : 0.24);
                    foreach (var sign in new[] { -1.0, 1.0 })
                    {
                        var ba = angle + sign * 0.92;
                        ctx.BeginFigure(new Point(px, py), false, false);
                        ctx.LineTo(new Point(px + Math.Cos(ba) * lw, py + Math.Sin(ba) * lw), true, false);
                    }
                }
            }
        }

        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// Freezes a brush or pen and returns the same instance, so it can be used inline inside array
    /// initializers.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// An eight-point star reaching 3.4 units along each axis. The glint scale then changes its
    /// size between 0.75 and 1.10 times.
    /// </summary>
    private static readonly Geometry StarGlintGeo = CreateFrozenGeometry(
        "M 0,-3.4 L 0.6,-0.6 L 3.4,0 L 0.6,0.6 L 0,3.4 L -0.6,0.6 L -3.4,0 L -0.6,-0.6 Z");

    /// <summary>
    /// Because the geometry has unit radius, the pen thickness is scaled by the particle size too.
    /// A 9.5-unit flake drawn with the 0.11 pen gets a stroke of about 1.05 px.
    /// </summary>
    private static readonly Geometry CrystalSnowflakeGeo = BuildCrystalSnowflake(1.0);

    /// <summary>
    /// About 8.4 units tall and centred on the origin. Size values from 0.55 to 1.24 scale it down
    /// or up.
    /// </summary>
    private static readonly Geometry SakuraPetalGeo = CreateFrozenGeometry(
        "M 0,-4.2 C 2.7,-3.6 3.5,-0.5 1.7,3.2 C 0.9,4.3 0.25,3.7 0,2.8 C -0.25,3.7 -0.9,4.3 -1.7,3.2 C -3.5,-0.5 -2.7,-3.6 0,-4.2 Z");

    /// <summary>
    /// About 9.6 units tall and centred on the origin, so rotation spins it about its middle.
    /// </summary>
    private static readonly Geometry MapleLeafGeo = CreateFrozenGeometry(
        "M 0,-5.0 L 1.1,-2.2 L 3.8,-2.8 L 2.2,-0.5 L 4.4,0.8 L 1.6,1.6 L 1.9,3.4 L 0.3,2.5 L 0,4.6 L -0.3,2.5 L -1.9,3.4 L -1.6,1.6 L -4.4,0.8 L -2.2,-0.5 L -3.8,-2.8 L -1.1,-2.2 Z");

    /// <summary>
    /// A mutable struct that StepAndRender edits in place through a ref. Velocities are pixels per
    /// unit of dt, and Phase is in radians, advanced by Freq times dt. Bucket picks the brush or
    /// pen. A respawn replaces the whole value.
    /// </summary>
    private struct Particle
    {
        public double X, Y;
        public double Vx, Vy;
        public double Size;
        /// <summary>
        /// Drives the sway for every season. In autumn it also drives the leaf rocking, and in
        /// summer the pulse of the small spots.
        /// </summary>
        public double Phase;
        public double Freq;
        public double SwayAmp;
        public double AngleDeg;
        public double RotVel;
        /// <summary>
        /// Used only by spring petals, which use it to squash the petal and fake a flip.
        /// </summary>
        public double FlutterPhase;
        public double FlutterFreq;
        public int Bucket;
        // Kind：冬季 0=雪点, 1=散景雪片, 2=晶体雪花；夏季 1=大光斑。
        public int Kind;
    }


    /// <summary>
    /// Order matters here. State is stored first, and Off then clears the drawing while keeping the
    /// particles and brushes. The palette is rebuilt only on a season or theme change, or when none
    /// exists yet. Particles are reseeded only on a season change or the first call, so a theme or
    /// scale change keeps the current positions. Going from Off back to a season counts as a season
    /// change, so it rebuilds and reseeds.
    /// </summary>
    public void Configure(HudSeasonalMode resolvedSeason, bool isDark, HudScaleMode scale)
    {
        var seasonChanged = resolvedSeason != _activeSeason;
        var themeChanged = isDark != _isDark;
        _activeSeason = resolvedSeason;
        _isDark = isDark;
        // Large gives 1.15 and Compact gives 0.85. This multiplier feeds GetActiveParticleCount,
        // so Large shows more particles.
        _scaleDensity = scale switch
        {
            HudScaleMode.Large => 1.15,
            HudScaleMode.Compact => 0.85,
            _ => 1.0
        };

        if (_activeSeason == HudSeasonalMode.Off)
        {
            ClearVisual();
            return;
        }

        if (seasonChanged || themeChanged || _bucketBrushes.Length == 0)
        {
            RebuildPalette(_activeSeason, _isDark);
        }

        if (seasonChanged || !_initialized)
        {
            SeedParticles();
            _initialized = true;
        }

        RenderStaticFrame();
    }

    /// <summary>
    /// Redraws the current positions without advancing time, so the card reappears with its effect
    /// already in place.
    /// </summary>
    public void OnHudShown()
    {
        if (_activeSeason == HudSeasonalMode.Off) return;
        RenderStaticFrame();
    }

    /// <summary>
    /// Clips to a rounded rectangle whose radius is one less than the card corner. A corner of 12
    /// gives 11, and a corner of 0.5 gives 0. A non-positive size leaves the previous clip in
    /// place.
    /// </summary>
    public void UpdateClip(double width, double height, double cornerRadius)
    {
        if (width <= 0 || height <= 0) return;
        var radius = Math.Max(0, cornerRadius - 1);
        var clip = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
        clip.Freeze();
        Clip = clip;
    }

    /// <summary>
    /// Sizes of 4 px or less are ignored. Once the particles are seeded, any particle past the new
    /// right or bottom edge is moved to a random point inside. Particles above or left of the card,
    /// with negative coordinates, are left as they are.
    /// </summary>
    private void OnHostSizeChanged()
    {
        if (_activeSeason == HudSeasonalMode.Off) return;
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 4 || h <= 4) return;
        // Covers a Configure call made before layout, which seeded with the fallback size, and a
        // first call made after the host was already sized.
        if (!_initialized)
        {
            SeedParticles();
            _initialized = true;
        }
        else
        {
            for (var i = 0; i < MaxParticles; i++)
            {
                if (_particles[i].X > w) _particles[i].X = _rng.NextDouble() * w;
                if (_particles[i].Y > h) _particles[i].Y = _rng.NextDouble() * h;
            }
        }
        RenderStaticFrame();
    }

    private void ClearVisual()
    {
        // Opening and disposing an empty context replaces the visual's content with nothing.
        using var ctx = _visual.RenderOpen();
    }

    /// <summary>
    /// The multiplier is kept between 0.35 and 1, so 0.2 becomes 0.35. A change of 0.02 or less is
    /// ignored and causes no redraw. The value is stored even while the season is Off.
    /// </summary>
    public void SetPowerDensity(double multiplier)
    {
        var clamped = Math.Clamp(multiplier, 0.35, 1);
        if (Math.Abs(_powerDensity - clamped) > 0.02)
        {
            _powerDensity = clamped;
            if (_activeSeason != HudSeasonalMode.Off) RenderStaticFrame();
        }
    }

    /// <summary>
    /// Multiplies the season's base count by the damper, the scale density and the power density,
    /// rounds the result, and clamps it to 4 through 24. Winter on an 80 px card: 22 × 0.65 = 14.3,
    /// which rounds to 14. Winter in Large mode: 25.3, which rounds to 25 and is clamped to 24.
    /// Autumn at the lowest settings works out to about 2.1 and is raised to 4.
    /// </summary>
    private int GetActiveParticleCount(double cardHeight)
    {
        var baseCount = _activeSeason switch
        {
            HudSeasonalMode.Winter => 22,
            HudSeasonalMode.Spring => 12,
            HudSeasonalMode.Summer => 13,
            HudSeasonalMode.Autumn => 11,
            _ => 0
        };
        // Cards under 96 px tall show only 65% as many particles.
        var compactDamper = cardHeight < 96 ? 0.65 : 1.0;
        return Math.Clamp((int)Math.Round(baseCount * compactDamper * _scaleDensity * _powerDensity), 4, MaxParticles);
    }

    private void SeedParticles()
    {
        // Before layout, ActualWidth and ActualHeight are 10 or less, so a 340 × 140 card is
        // assumed.
        var w = ActualWidth > 10 ? ActualWidth : 340;
        var h = ActualHeight > 10 ? ActualHeight : 140;

        // All 24 slots are seeded, not just the active ones. A later rise in the count then shows
        // ready-made particles without reseeding.
        for (var i = 0; i < MaxParticles; i++)
        {
            _particles[i] = CreateParticle(i, w, h, randomY: true);
        }
    }

    private Particle CreateParticle(int index, double w, double h, bool randomY)
    {
        // Summer does not use the roll but still draws it. Off returns a zeroed particle.
        var typeRoll = _rng.NextDouble();
        return _activeSeason switch
        {
            HudSeasonalMode.Winter => CreateSnowParticle(index, w, h, randomY, typeRoll),
            HudSeasonalMode.Spring => CreateSakuraParticle(index, w, h, randomY, typeRoll),
            HudSeasonalMode.Summer => CreateSummerParticle(index, w, h, randomY),
            HudSeasonalMode.Autumn => CreateAutumnParticle(index, w, h, randomY, typeRoll),
            _ => default
        };
    }

    // -----------------------------
    // 各季节的粒子创建
    // -----------------------------
    private Particle CreateSnowParticle(int index, double w, double h, bool randomY, double u)
    {
        // In winter, slot order sets the role of each particle. Slots 0 to 4 are crystals, 5 to 8
        // are bokeh flakes, and the rest are dots. With 14 active particles that gives 5 crystals,
        // 4 flakes and 5 dots, and at the minimum of 4 only crystals are drawn.
        if (index < 5)
        {
            // Slot 0 always gets the largest crystal, at 9.5, which falls in bucket 1. Slots 1 to
            // 4 range from 5.5 to 8.7 and use bucket 1 only when they reach 8.
            var size = index == 0
                ? 9.5
                : 5.5 + _rng.NextDouble() * 3.2;
            return new Particle
            {
                X = _rng.NextDouble() * w,
                Y = randomY ? _rng.NextDouble() * (h * .85) : -12 - _rng.NextDouble() * 14,
                Vx = 2.5 + _rng.NextDouble() * 3.0,
                Vy = 11 + _rng.NextDouble() * 7.0,
                Size = size,
                Phase = _rng.NextDouble() * Math.PI * 2,
                Freq = 0.8 + _rng.NextDouble() * 0.5,
                SwayAmp = 6.5,
                AngleDeg = _rng.NextDouble() * 60,
                RotVel = -14 + _rng.NextDouble() * 28,
                Bucket = size >= 8.0 ? 1 : 0,
                Kind = 2
            };
        }

        // Bokeh flakes fall fastest, at 26 to 38 px per unit. They keep a fixed tilt of 22 to 36
        // degrees, because only crystals rotate. They are painted with _bokehSnowBrush, so their
        // Bucket is not used.
        if (index < 9)
        {
            return new Particle
            {
                X = _rng.NextDouble() * w,
                Y = randomY ? _rng.NextDouble() * h : -14 - _rng.NextDouble() * 14,
                Vx = 8 + _rng.NextDouble() * 6.0,
                Vy = 26 + _rng.NextDouble() * 12.0,
                Size = 4.5 + _rng.NextDouble() * 2.5,
                Phase = _rng.NextDouble() * Math.PI * 2,
                Freq = 1.2 + _rng.NextDouble() * 0.5,
                SwayAmp = 5.0,
                AngleDeg = 22 + _rng.NextDouble() * 14,
                Kind = 1
            };
        }

        // The roll splits dots into 45% bucket 0, 35% bucket 1 and 20% bucket 2. Each higher
        // bucket is larger, falls faster, sways wider, and uses a brighter brush.
        var bucket = u < 0.45 ? 0 : u < 0.8 ? 1 : 2;
        return new Particle
        {
            X = _rng.NextDouble() * w,
            Y = randomY ? _rng.NextDouble() * h : -4 - _rng.NextDouble() * 12,
            Vx = bucket == 1 ? 4.0 : bucket == 0 ? 2.0 : 6.0,
            Vy = bucket == 1 ? 16 + _rng.NextDouble() * 7.0 : bucket == 0 ? 9 + _rng.NextDouble() * 5.0 : 23 + _rng.NextDouble() * 9.0,
            Size = bucket == 1 ? 1.2 + _rng.NextDouble() * 0.55 : bucket == 0 ? 0.8 + _rng.NextDouble() * 0.45 : 1.7 + _rng.NextDouble() * 0.6,
            Phase = _rng.NextDouble() * Math.PI * 2,
            Freq = 0.9 + _rng.NextDouble() * 0.7,
            SwayAmp = bucket == 1 ? 8.0 : bucket == 0 ? 4.5 : 11.0,
            Bucket = bucket,
            Kind = 0
        };
    }

    private Particle CreateSakuraParticle(int index, double w, double h, bool randomY, double u)
    {
        // The buckets split about 34%, 41% and 25%, and the bucket only sets the petal scale.
        // Because every petal drifts right at 14 to 26 px per unit, a respawn can start up to 40
        // px left of the card.
        var bucket = u < 0.34 ? 0 : u < 0.75 ? 1 : 2;
        return new Particle
        {
            X = randomY ? _rng.NextDouble() * w : _rng.NextDouble() * (w + 40) - 40,
            Y = randomY ? _rng.NextDouble() * h : -8 - _rng.NextDouble() * 18,
            Vx = 14 + _rng.NextDouble() * 12.0,
            Vy = 11 + _rng.NextDouble() * 10.0,
            Size = bucket == 1 ? 0.76 + _rng.NextDouble() * 0.22 : bucket == 0 ? 0.55 + _rng.NextDouble() * 0.17 : 1.0 + _rng.NextDouble() * 0.24,
            Phase = _rng.NextDouble() * Math.PI * 2,
            Freq = 1.2 + _rng.NextDouble() * 0.8,
            SwayAmp = 6.0,
            AngleDeg = _rng.NextDouble() * 360,
            RotVel = -36 + _rng.NextDouble() * 80,
            FlutterPhase = _rng.NextDouble() * Math.PI * 2,
            FlutterFreq = 1.6 + _rng.NextDouble() * 1.0,
            Bucket = bucket
        };
    }

    private Particle CreateSummerParticle(int index, double w, double h, bool randomY)
    {
        // Slots 0 to 3 are large slow spots with Kind 1 and bucket 0. Other slots cycle through
        // buckets 1 to 3 by index, which matches the four summer brushes.
        var isLargeSpot = index < 4;
        return new Particle
        {
            X = _rng.NextDouble() * w,
            Y = randomY ? _rng.NextDouble() * h : h + 8 + _rng.NextDouble() * 16,
            Vx = -2 + _rng.NextDouble() * 4.0,
            Vy = isLargeSpot ? -(4.5 + _rng.NextDouble() * 3.5) : -(9 + _rng.NextDouble() * 9.0),
            Size = isLargeSpot ? 8.5 + _rng.NextDouble() * 5.5 : 1.5 + _rng.NextDouble() * 1.5,
            Phase = _rng.NextDouble() * Math.PI * 2,
            Freq = 1.2 + _rng.NextDouble() * 1.0,
            SwayAmp = isLargeSpot ? 10.0 : 6.0,
            Bucket = isLargeSpot ? 0 : 1 + (index % 3),
            Kind = isLargeSpot ? 1 : 0
        };
    }

    private Particle CreateAutumnParticle(int index, double w, double h, bool randomY, double u)
    {
        // The roll sets only the leaf scale. Bucket is taken from the slot index modulo 4 to
        // choose among the four autumn brushes.
        var bucket = u < 0.36 ? 0 : u < 0.72 ? 1 : 2;
        return new Particle
        {
            X = randomY ? _rng.NextDouble() * w : _rng.NextDouble() * (w + 30) - 30,
            Y = randomY ? _rng.NextDouble() * h : -9 - _rng.NextDouble() * 16,
            Vx = 4 + _rng.NextDouble() * 7.0,
            Vy = 10 + _rng.NextDouble() * 10.0,
            Size = bucket == 1 ? 0.8 + _rng.NextDouble() * 0.22 : bucket == 0 ? 0.6 + _rng.NextDouble() * 0.18 : 1.04 + _rng.NextDouble() * 0.2,
            Phase = _rng.NextDouble() * Math.PI * 2,
            Freq = 1.4 + _rng.NextDouble() * 0.8,
            SwayAmp = 15.0,
            AngleDeg = -10 + _rng.NextDouble() * 20,
            Bucket = index % 4
        };
    }

    /// <summary>
    /// Resets the fields that only some seasons set, so a new season never inherits them from the
    /// old one. Each season case then sets _bucketBrushes and _topRimBrush. Winter and spring have
    /// 3 bucket brushes, while summer and autumn have 4.
    /// </summary>
    private void RebuildPalette(HudSeasonalMode season, bool isDark)
    {
        _glintBrushes = Array.Empty<Brush>();
        _crystalPens = Array.Empty<Pen>();
        _bokehSnowBrush = null;
        _bottomGlowBrush = null;
        switch (season)
        {
            case HudSeasonalMode.Winter:
                _bucketBrushes = isDark
                    ? new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(54, 232, 244, 255))),
                        Freeze(new SolidColorBrush(Color.FromArgb(100, 242, 248, 255))),
                        Freeze(new SolidColorBrush(Color.FromArgb(154, 255, 255, 255)))
                    }
                    : new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(66, 107, 166, 224))),
                        Freeze(new SolidColorBrush(Color.FromArgb(104, 90, 152, 216))),
                        Freeze(new SolidColorBrush(Color.FromArgb(148, 72, 132, 200)))
                    };
                // Three brightness levels for the glints. StepAndRender draws glints only when
                // exactly three are present.
                _glintBrushes = new Brush[]
                {
                    Freeze(new SolidColorBrush(isDark ? Color.FromArgb(40, 234, 246, 255) : Color.FromArgb(46, 104, 168, 228))),
                    Freeze(new SolidColorBrush(isDark ? Color.FromArgb(82, 244, 250, 255) : Color.FromArgb(82, 90, 156, 220))),
                    Freeze(new SolidColorBrush(isDark ? Color.FromArgb(130, 255, 255, 255) : Color.FromArgb(120, 74, 142, 212)))
                };
                // Chosen by Bucket modulo 2. The thickness is in unit-geometry coordinates, so it
                // grows with crystal size.
                _crystalPens = new Pen[]
                {
                    CreateCrystalPen(isDark ? Color.FromArgb(154, 228, 242, 255) : Color.FromArgb(154, 88, 148, 212), 0.11),
                    CreateCrystalPen(isDark ? Color.FromArgb(194, 240, 248, 255) : Color.FromArgb(186, 74, 134, 202), 0.10)
                };
                _bokehSnowBrush = CreateBokehBrush(isDark
                    ? Color.FromArgb(70, 240, 248, 255)
                    : Color.FromArgb(66, 104, 164, 222));
                // A horizontal gradient that is transparent at both ends and strongest near the
                // middle, at 0.52. It is drawn as a 3 px strip along the top.
                var snowLight = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 0)
                };
                if (isDark)
                {
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(0, 221, 238, 255), 0.0));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(46, 235, 246, 255), 0.28));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(70, 255, 255, 255), 0.52));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(40, 216, 238, 255), 0.78));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(0, 221, 238, 255), 1.0));
                }
                else
                {
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(0, 123, 181, 235), 0.0));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(58, 108, 168, 230), 0.30));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(82, 138, 194, 242), 0.52));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(50, 108, 168, 230), 0.78));
                    snowLight.GradientStops.Add(new GradientStop(Color.FromArgb(0, 123, 181, 235), 1.0));
                }
                _topRimBrush = Freeze(snowLight);
                break;
            case HudSeasonalMode.Spring:
                _bucketBrushes = isDark
                    ? new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(48, 255, 208, 226))),
                        Freeze(new SolidColorBrush(Color.FromArgb(82, 255, 184, 210))),
                        Freeze(new SolidColorBrush(Color.FromArgb(118, 255, 226, 236)))
                    }
                    : new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(60, 224, 116, 155))),
                        Freeze(new SolidColorBrush(Color.FromArgb(96, 232, 135, 170))),
                        Freeze(new SolidColorBrush(Color.FromArgb(128, 212, 98, 139)))
                    };
                // With an angle of 90, the gradient runs top to bottom: tinted at the top and
                // transparent below.
                _topRimBrush = Freeze(new LinearGradientBrush(
                    isDark ? Color.FromArgb(40, 255, 184, 210) : Color.FromArgb(46, 232, 130, 166), Colors.Transparent, 90));
                // Runs from transparent at the top to tinted at the bottom, for the glow band
                // along the lower edge.
                _bottomGlowBrush = Freeze(new LinearGradientBrush(Colors.Transparent,
                    isDark ? Color.FromArgb(54, 244, 114, 182) : Color.FromArgb(50, 232, 116, 168), 90));
                break;
            case HudSeasonalMode.Summer:
                // Summer buckets are radial bokeh brushes. Index 0 belongs to the large spots, and
                // indexes 1 to 3 to the small ones.
                _bucketBrushes = new Brush[]
                {
                    CreateBokehBrush(isDark ? Color.FromArgb(34, 255, 217, 125) : Color.FromArgb(38, 235, 164, 36)),
                    CreateBokehBrush(isDark ? Color.FromArgb(72, 255, 228, 148) : Color.FromArgb(80, 229, 158, 36)),
                    CreateBokehBrush(isDark ? Color.FromArgb(104, 255, 243, 196) : Color.FromArgb(104, 240, 184, 66)),
                    CreateBokehBrush(isDark ? Color.FromArgb(122, 255, 201, 92) : Color.FromArgb(120, 217, 138, 30))
                };
                _topRimBrush = Freeze(new LinearGradientBrush(
                    isDark ? Color.FromArgb(50, 255, 214, 122) : Color.FromArgb(54, 234, 169, 52), Colors.Transparent, 90));
                _bottomGlowBrush = Freeze(new LinearGradientBrush(Colors.Transparent,
                    isDark ? Color.FromArgb(64, 245, 158, 11) : Color.FromArgb(56, 234, 140, 28), 90));
                break;
            case HudSeasonalMode.Autumn:
                _bucketBrushes = isDark
                    ? new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(96, 245, 158, 66))),
                        Freeze(new SolidColorBrush(Color.FromArgb(90, 232, 111, 58))),
                        Freeze(new SolidColorBrush(Color.FromArgb(86, 245, 196, 81))),
                        Freeze(new SolidColorBrush(Color.FromArgb(78, 217, 83, 56)))
                    }
                    : new Brush[]
                    {
                        Freeze(new SolidColorBrush(Color.FromArgb(108, 212, 98, 42))),
                        Freeze(new SolidColorBrush(Color.FromArgb(104, 196, 70, 38))),
                        Freeze(new SolidColorBrush(Color.FromArgb(100, 191, 126, 26))),
                        Freeze(new SolidColorBrush(Color.FromArgb(96, 173, 59, 32)))
                    };
                _topRimBrush = Freeze(new LinearGradientBrush(
                    isDark ? Color.FromArgb(44, 240, 147, 60) : Color.FromArgb(50, 212, 106, 40), Colors.Transparent, 90));
                _bottomGlowBrush = Freeze(new LinearGradientBrush(Colors.Transparent,
                    isDark ? Color.FromArgb(62, 217, 119, 6) : Color.FromArgb(56, 196, 91, 26), 90));
                break;

        }
    }

    /// <summary>
    /// Round caps soften the ends of the arms and branches.
    /// </summary>
    private static Pen CreateCrystalPen(Color color, double thickness)
    {
        var pen = new Pen(Freeze(new SolidColorBrush(color)), thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Full alpha at the centre, half alpha at 52% of the radius, and zero at the edge. A centre
    /// alpha of 70 gives an edge alpha of 35, and integer division makes 71 give 35 too. The
    /// transparent stop keeps the centre's RGB, so the fade changes only alpha.
    /// </summary>
    private static RadialGradientBrush CreateBokehBrush(Color center)
    {
        var edge = Color.FromArgb((byte)(center.A / 2), center.R, center.G, center.B);
        var transparent = Color.FromArgb(0, center.R, center.G, center.B);
        var bokeh = new RadialGradientBrush();
        bokeh.GradientStops.Add(new GradientStop(center, 0.0));
        bokeh.GradientStops.Add(new GradientStop(edge, 0.52));
        bokeh.GradientStops.Add(new GradientStop(transparent, 1.0));
        bokeh.Freeze();
        return bokeh;
    }

    /// <summary>
    /// A zero dt skips the movement pass and only redraws.
    /// </summary>
    public void RenderStaticFrame() => StepAndRender(0);

    /// <summary>
    /// A non-positive dt redraws only. Nothing is drawn while the season is Off, the host is 4 px
    /// or smaller, or no palette exists. Only the first particleCount slots move, so inactive slots
    /// keep their positions until the count rises again.
    /// </summary>
    public void StepAndRender(double dt)
    {
        if (_activeSeason == HudSeasonalMode.Off) return;
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 4 || h <= 4 || _bucketBrushes.Length == 0) return;

        var particleCount = GetActiveParticleCount(h);

        if (dt > 0)
        {
            _elapsedTime += dt;
            for (var i = 0; i < particleCount; i++)
            {
                ref var p = ref _particles[i];
                // Phase grows by Freq radians per unit of dt. Every sway and pulse below reads it.
                p.Phase += p.Freq * dt;

                switch (_activeSeason)
                {
                    case HudSeasonalMode.Winter:
                        // Horizontal speed is the drift plus the sway. With Vx 4, an amplitude of
                        // 8 and a sine of -1, the net speed is -4, so the particle moves left.
                        p.X += (p.Vx + Math.Sin(p.Phase) * p.SwayAmp) * dt;
                        p.Y += p.Vy * dt;
                        if (p.Kind == 2) p.AngleDeg += p.RotVel * dt;
                        // Exiting past the bottom or right edge triggers a respawn. Exiting left
                        // wraps the particle to w + 10 and keeps its Y.
                        if (p.Y > h + 14 || p.X > w + 16)
                        {
                            // Passing the slot index keeps the slot's role as a crystal, flake or
                            // dot.
                            p = CreateSnowParticle(i, w, h, false, _rng.NextDouble());
                        }
                        else if (p.X < -14)
                        {
                            p.X = w + 10;
                        }
                        break;

                    case HudSeasonalMode.Spring:
                        p.X += p.Vx * dt;
                        // Petals bob vertically by up to 4.5 px per unit, while their horizontal
                        // drift stays constant.
                        p.Y += (p.Vy + Math.Sin(p.Phase) * 4.5) * dt;
                        p.AngleDeg += p.RotVel * dt;
                        p.FlutterPhase += p.FlutterFreq * dt;
                        if (p.Y > h + 10 || p.X > w + 14)
                        {
                            p = CreateSakuraParticle(i, w, h, false, _rng.NextDouble());
                        }
                        break;

                    case HudSeasonalMode.Summer:
                        p.X += (p.Vx + Math.Sin(p.Phase) * p.SwayAmp) * dt;
                        p.Y += p.Vy * dt;
                        // A spot is recycled once it is wholly above the top edge, that is, when Y
                        // is below -(Size + 6). Both side edges wrap.
                        if (p.Y < -p.Size - 6)
                        {
                            p = CreateSummerParticle(i, w, h, false);
                        }
                        else if (p.X < -14)
                        {
                            p.X = w + 10;
                        }
                        else if (p.X > w + 14)
                        {
                            p.X = -10;
                        }
                        break;

                    case HudSeasonalMode.Autumn:
                        // The sway amplitude of 15 exceeds the drift of 4 to 11, so leaves swing
                        // back left at times. Only bottom or right exits trigger a respawn.
                        p.X += (p.Vx + Math.Cos(p.Phase) * p.SwayAmp) * dt;
                        p.Y += p.Vy * dt;
                        if (p.Y > h + 10 || p.X > w + 16)
                        {
                            p = CreateAutumnParticle(i, w, h, false, _rng.NextDouble());
                        }
                        break;
                }
            }
        }

        // Replaces the previous drawing. The content is committed when the context is disposed at
        // the end of the method.
        using var ctx = _visual.RenderOpen();

        if (_topRimBrush != null) ctx.DrawRectangle(_topRimBrush, null, new Rect(0, 0, w, 3));
        if (_bottomGlowBrush != null)
        {
            // The glow band is 24% of the height, capped at 30 px. A 100 px card gets 24 px, and a
            // 140 px card gets 30.
            var glowH = Math.Min(30, h * .24);
            ctx.DrawRectangle(_bottomGlowBrush, null, new Rect(0, h - glowH, w, glowH));
        }

        // Four glints sit at fixed ratios of the width and fixed heights. waveVal runs from 0 to 1
        // and picks the brightness using thresholds of 0.35 and 0.72, and it also sets the scale
        // between 0.75 and 1.10. A waveVal of 0.8 gives the brightest brush at scale 1.03.
        if (_activeSeason == HudSeasonalMode.Winter && _glintBrushes.Length == 3)
        {
            for (var i = 0; i < 4; i++)
            {
                var waveVal = 0.5 + 0.5 * Math.Sin(_elapsedTime * GlintFreq[i] + GlintPhase[i]);
                var bIdx = waveVal < 0.35 ? 0 : waveVal < 0.72 ? 1 : 2;
                var gx = GlintXRatio[i] * w;
                var gy = GlintYPos[i];
                var gsc = 0.75 + 0.35 * waveVal;
                _glintTransforms[i].Matrix = new Matrix(gsc, 0, 0, gsc, gx, gy);
                ctx.PushTransform(_glintTransforms[i]);
                ctx.DrawGeometry(_glintBrushes[bIdx], null, StarGlintGeo);
                ctx.Pop();
            }
        }

        for (var i = 0; i < particleCount; i++)
        {
            ref var p = ref _particles[i];
            // The clamp keeps any Bucket within the current palette. A value past the end maps to
            // the last brush.
            var brush = _bucketBrushes[Math.Clamp(p.Bucket, 0, _bucketBrushes.Length - 1)];
            var sz = p.Size;

            switch (_activeSeason)
            {
                case HudSeasonalMode.Winter:
                    if (p.Kind == 2 && _crystalPens.Length == 2)
                    {
                        // Scale, then rotate, then translate. The unit geometry is sized and
                        // turned about its centre before it is moved to the particle position.
                        var mat = Matrix.Identity;
                        mat.Scale(sz, sz);
                        mat.Rotate(p.AngleDeg);
                        mat.Translate(p.X, p.Y);
                        _particleTransforms[i].Matrix = mat;
                        ctx.PushTransform(_particleTransforms[i]);
                        ctx.DrawGeometry(null, _crystalPens[p.Bucket % 2], CrystalSnowflakeGeo);
                        ctx.Pop();
                    }
                    else if (p.Kind == 1 && _bokehSnowBrush != null)
                    {
                        var mat = Matrix.Identity;
                        mat.Rotate(p.AngleDeg);
                        mat.Translate(p.X, p.Y);
                        _particleTransforms[i].Matrix = mat;
                        ctx.PushTransform(_particleTransforms[i]);
                        // The flake is drawn as an upright ellipse of 0.52 × Size by 1.15 × Size,
                        // which is then tilted. A Size of 5 gives radii of 2.6 by 5.75.
                        ctx.DrawEllipse(_bokehSnowBrush, null, new Point(0, 0), sz * .52, sz * 1.15);
                        ctx.Pop();
                    }
                    else
                    {
                        // Dots are circles whose radius equals Size and are drawn without a
                        // transform.
                        ctx.DrawEllipse(brush, null, new Point(p.X, p.Y), sz, sz);
                    }
                    break;

                case HudSeasonalMode.Spring:
                    // The factor f runs from 0.04 to 1.0. It squashes the petal vertically, so the
                    // petal seems to flip edge-on and back.
                    var f = 0.52 + 0.48 * Math.Cos(p.FlutterPhase);
                    var sakuraMat = Matrix.Identity;
                    sakuraMat.Scale(sz, sz * f);
                    sakuraMat.Rotate(p.AngleDeg);
                    sakuraMat.Translate(p.X, p.Y);
                    _particleTransforms[i].Matrix = sakuraMat;
                    ctx.PushTransform(_particleTransforms[i]);
                    ctx.DrawGeometry(brush, null, SakuraPetalGeo);
                    ctx.Pop();
                    break;

                case HudSeasonalMode.Summer:
                    // Large spots keep a constant size. Small spots pulse between 0.56 and 1.0 of
                    // their size.
                    var pulseAmp = p.Kind == 1 ? 1.0 : 0.78 + 0.22 * Math.Sin(p.Phase * 1.3);
                    var effSz = p.Size * pulseAmp;
                    ctx.DrawEllipse(brush, null, new Point(p.X, p.Y), effSz, effSz);
                    break;

                case HudSeasonalMode.Autumn:
                    // The leaf rocks up to 28 degrees either side of its base angle, in step with
                    // its sway.
                    var dynamicRot = p.AngleDeg + Math.Sin(p.Phase) * 28;
                    var leafMat = Matrix.Identity;
                    leafMat.Scale(sz, sz);
                    leafMat.Rotate(dynamicRot);
                    leafMat.Translate(p.X, p.Y);
                    _particleTransforms[i].Matrix = leafMat;
                    ctx.PushTransform(_particleTransforms[i]);
                    ctx.DrawGeometry(brush, null, MapleLeafGeo);
                    ctx.Pop();
                    break;
            }
        }
    }

    /// <summary>
    /// These four tables are indexed 0 to 3 by the glint loop, so each must have as many entries as
    /// _glintTransforms.
    /// </summary>
    private static readonly double[] GlintXRatio = { 0.16, 0.41, 0.72, 0.88 };
    private static readonly double[] GlintYPos = { 5.5, 4.0, 5.0, 4.5 };
    private static readonly double[] GlintFreq = { 0.72, 0.98, 0.62, 0.86 };
    private static readonly double[] GlintPhase = { 0.2, 1.8, 3.4, 5.1 };
}

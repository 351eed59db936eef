/*
 * Draws the screensaver's solar system with Direct3D 11 in one fullscreen pass. The vertex shader
 * builds a single screen-covering triangle from the vertex index. The pixel shader casts a camera
 * ray per pixel and finds the nearest of the Sun (at the origin) and the 13 bodies with analytic
 * ray-sphere tests. It then adds orbit lines, rings, halos, the corona, timed events and
 * post-processing, in that order. Bodies computes the body centres on the CPU from the Orb, Rad,
 * Per and Ph tables and writes them as the B array of the constant buffer, beside time,
 * resolution, detail level and seed. A second pixel entry point, bake, renders the nebula into a
 * BgW by BgH equirect texture that main samples through BgTex and Lin; Gpu owns the COM pointers,
 * Prewarm compiles all three entry points, and the small sequential structs mirror native
 * descriptor layouts.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Screensaver scene: the Sun and planets drawn per pixel on the GPU. Every body and moon is an analytic
/// sphere, always the closest surface on camera. The scene has procedural surfaces, a corona with
/// streamers and prominences, solar flares and CMEs, aurora, rings, and orbit lines with the asteroid belt.
/// Comets, meteors, novae and an asteroid flyby appear from time to time. The image gets ACES tone mapping,
/// a vignette and grain. The shaders can be compiled into the cache ahead of time (see Prewarm).
/// </summary>
internal static class SolarScene
{
    /// <summary>
    /// The background is an equirect map. bake turns a pixel into uv = pos.xy / g.yz, then into
    /// longitude ph = (uv.x − 0.5)·2π and polar angle th = uv.y·π, and bgSample inverts this with
    /// atan2 and acos. The 2:1 size matches the 2π by π span, so texels are square at the equator.
    /// For uv to cover 0..1, g.yz must hold these two sizes while bake runs. Example: column 1536
    /// gives uv.x ≈ 0.75 and ph = π/2, so the direction points along +z, and bgSample maps +z back
    /// to 0.75.
    /// </summary>
    const uint BgW = 2048, BgH = 1024;
    /// <summary>
    /// The shader's cbuffer is float4 g, float4 g2 and float4 B[13]: 4 + 4 + 52 = 60 floats, and
    /// 240 bytes is a multiple of 16 as Direct3D 11 constant buffers require. In main, g.x is time,
    /// g.yz the render size in pixels, g.w the detail level and g2.x the seed; B starts at float 8.
    /// The level sets the fbm octaves to 3 + level. Level 1 adds the second star layer, streamers,
    /// wind and planet halos, level 2 crater detail (octaves ≥ 5), and level 3 the finest stars and
    /// the 16-step plasma march. Adding a body needs 4 more floats here.
    /// </summary>
    const int ConstFloats = 60; // 240-byte cbuffer

    /// <summary>
    /// Vertex IDs 0, 1 and 2 give uv (0,0), (2,0) and (0,2), which map to clip positions (−1,1),
    /// (3,1) and (−1,−3). That triangle covers the whole viewport, and the clipped excess costs
    /// nothing. Worked for id 1: (1 &lt;&lt; 1) &amp; 2 = 2 and 1 &amp; 2 = 0, so uv = (2,0) and
    /// the position is 2·2 − 1 = 3, 0·−2 + 1 = 1. The only input is SV_VertexID, so the shader
    /// needs no vertex data.
    /// </summary>
    const string VsHlsl =
        "float4 main(uint id : SV_VertexID) : SV_Position\n"
        + "{\n    float2 uv = float2((id << 1) & 2, id & 2);\n    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);\n}\n";

    // =====================================================================================
    // Pixel shader — one fullscreen pass: starfield + star catalogue overlay, all 13 bodies as analytic
    // spheres with procedural surfaces, rings, halos, corona/storm, trails, lens flare, tone map.
    // =====================================================================================
    const string Hlsl = @"
cbuffer C : register(b0) { float4 g; float4 g2; float4 B[13]; };   // B = body centre + radius, computed once per frame on the CPU
Texture2D BgTex : register(t0);
SamplerState Lin : register(s0);
#define PI 3.14159265
#define SR 0.7

float hash11(float n) { return frac(sin(n * 127.1 + 0.37) * 43758.5453); }
float hash13(float3 p) { p = frac(p * 0.1031); p += dot(p, p.zyx + 31.32); return frac((p.x + p.y) * p.z); }
float hash12(float2 p) { float3 q = frac(float3(p.xyx) * 0.1031); q += dot(q, q.yzx + 33.33); return frac((q.x + q.y) * q.z); }
float noise3(float3 x)
{
    float3 i = floor(x), f = frac(x); f = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(lerp(hash13(i), hash13(i + float3(1,0,0)), f.x), lerp(hash13(i + float3(0,1,0)), hash13(i + float3(1,1,0)), f.x), f.y),
                lerp(lerp(hash13(i + float3(0,0,1)), hash13(i + float3(1,0,1)), f.x), lerp(hash13(i + float3(0,1,1)), hash13(i + float3(1,1,1)), f.x), f.y), f.z);
}
float fbm(float3 p, int oct)
{
    float s = 0, a = 0.5, n = 0;
    [loop] for (int i = 0; i < oct; i++) { s += a * noise3(p); n += a; p = p * 2.03 + float3(1.7, 9.2, 3.1); a *= 0.5; }
    return s / n;
}
float3 rotY(float3 p, float a) { float c = cos(a), s = sin(a); return float3(c * p.x + s * p.z, p.y, -s * p.x + c * p.z); }
float3 rotX(float3 p, float a) { float c = cos(a), s = sin(a); return float3(p.x, c * p.y - s * p.z, s * p.y + c * p.z); }
float2 sph(float3 ro, float3 rd, float3 c, float r)
{
    float3 oc = ro - c; float b = dot(oc, rd); float h = b * b - dot(oc, oc) + r * r;
    if (h < 0) return float2(-1, -1); h = sqrt(h); return float2(-b - h, -b + h);
}
float3 rnd3(float n) { return float3(hash11(n), hash11(n + 11.3), hash11(n + 27.9)); }

// 0 Mercury 1 Venus 2 Earth 3 Mars 4 Jupiter 5 Saturn 6 Uranus 7 Neptune | 8 Moon 9..12 Io Europa Ganymede Callisto
static const float ORB[13]  = { 1.35, 1.8, 2.3, 2.8, 4.1, 5.25, 6.15, 6.75,  0.36, 0.68, 0.8, 0.96, 1.14 };
static const float RAD[13]  = { 0.11, 0.19, 0.2, 0.14, 0.46, 0.38, 0.26, 0.25,  0.055, 0.03, 0.028, 0.042, 0.038 };
static const float PER[13]  = { 14, 22, 30, 40, 60, 80, 100, 120,  8, 4, 5.5, 7.5, 10 };
static const float PH[13]   = { 0.3, 2.1, 4.0, 1.2, 5.3, 0.7, 3.3, 2.4,  1.0, 0.0, 1.7, 3.4, 5.1 };
static const float TILT[13] = { 0.03, 3.1, 0.41, 0.44, 0.05, 0.47, 1.71, 0.49,  0, 0, 0, 0, 0 };
static const float SPIN[13] = { 40, -60, 10, 10.5, 4.5, 5, -7, 6.5,  8, 4, 5.5, 7.5, 10 };
static const float3 ATM[8]  = { float3(0,0,0), float3(1.0,0.82,0.5), float3(0.32,0.58,1.0), float3(1.0,0.55,0.4), float3(1.0,0.88,0.7), float3(1.0,0.93,0.75), float3(0.55,0.95,1.0), float3(0.3,0.5,1.0) };
static const float ATMS[8]  = { 0, 0.9, 1.3, 0.45, 0.3, 0.3, 0.75, 0.85 };

float4 bodyAt(int j, float t)
{
    float a = PH[j] + t * 2 * PI / PER[j];
    float3 p = float3(cos(a), 0, -sin(a)) * ORB[j];
    if (j >= 8)
    {
        int par = j == 8 ? 2 : 4;
        float ap = PH[par] + t * 2 * PI / PER[par];
        p = float3(cos(ap), 0, -sin(ap)) * ORB[par] + float3(cos(a), 0.02, -sin(a)) * ORB[j];
    }
    return float4(p, RAD[j]);
}

float craters(float3 p)
{
    float3 i = floor(p), f = frac(p); float k = 1;
    [loop] for (int z = -1; z <= 1; z++)
    [loop] for (int y = -1; y <= 1; y++)
    [loop] for (int x = -1; x <= 1; x++)
    {
        float3 o = float3(x, y, z);
        float3 h = float3(hash13(i + o), hash13(i + o + 17.1), hash13(i + o + 31.7));
        float r = 0.18 + 0.3 * hash13(i + o + 53.3);
        float d = length(o + h - f) / r;
        k *= lerp(0.68 + 0.32 * d * d, 1.0, smoothstep(0.85, 1.0, d)) * (1 + 0.1 * smoothstep(1.0, 1.08, d) * smoothstep(1.3, 1.12, d));
    }
    return k;
}

// ================= background (baked once into an equirect texture) =================
float3 bakeBg(float3 rd, float seed)
{
    float3 so = float3(seed * 0.37, seed * 0.11, seed * 0.23);
    float3 mw = normalize(float3(0.3, 1, 0.25));
    float band = exp(-abs(dot(rd, mw)) * 5.0);
    float neb = fbm(rd * 3.5 + so, 6);
    float dust = smoothstep(0.42, 0.72, fbm(rd * 7.0 + 3.1 + so, 6));
    float3 c = band * (float3(0.2, 0.17, 0.24) * neb * neb * 1.5 + float3(0.03, 0.035, 0.06)) * (1 - 0.78 * dust);
    c += band * float3(0.16, 0.14, 0.12) * pow(fbm(rd * 45.0 + so, 3), 4.0) * 1.2;               // unresolved star clouds
    float cl = fbm(rd * 2.2 + 7.7 + so, 6);
    float3 nc = lerp(float3(0.11, 0.03, 0.15), float3(0.02, 0.09, 0.13), fbm(rd * 1.3 + so, 4));
    nc = lerp(nc, float3(0.14, 0.05, 0.03), smoothstep(0.55, 0.75, fbm(rd * 1.7 + 4.4 + so, 4)) * 0.6);
    c += nc * smoothstep(0.5, 0.82, cl) * 0.42;
    return c + float3(0.003, 0.004, 0.009);
}
float4 bake(float4 pos : SV_Position) : SV_Target
{
    float2 uv = pos.xy / g.yz;
    float ph = (uv.x - 0.5) * 2 * PI, th = uv.y * PI;
    return float4(bakeBg(float3(sin(th) * cos(ph), cos(th), sin(th) * sin(ph)), g2.x), 1);
}
float3 bgSample(float3 rd)
{
    float2 uv = float2(atan2(rd.z, rd.x) / (2 * PI) + 0.5, acos(clamp(rd.y, -1, 1)) / PI);
    return BgTex.SampleLevel(Lin, uv, 0).rgb;
}

// analytic stars, anti-aliased (~1 px gaussian), twinkling
float3 stars(float3 rd, float t, float pixAng, int q)
{
    float3 c = 0;
    float3 p = rd * 260.0; float3 id = floor(p); float h = hash13(id);
    if (h > 0.9982)
    {
        float3 sc = id + 0.5 + (float3(hash13(id + 1), hash13(id + 2), hash13(id + 3)) - 0.5) * 0.5;
        float d = length(p - sc) / (260.0 * pixAng);
        float tw = 0.7 + 0.3 * sin(t * (1.3 + 4 * h) + h * 70);
        float3 tint = lerp(float3(0.65, 0.78, 1.0), float3(1.0, 0.8, 0.6), hash13(id + 7));
        float big = step(0.9993, h);
        c += tint * tw * (exp(-d * d * 1.3) * (0.55 + 1.8 * big) + big * exp(-d * 0.5) * 0.1);
    }
    p = rd * 650.0; id = floor(p); h = hash13(id + 19);
    if (q >= 1 && h > 0.995)
    {
        float d = length(p - id - 0.5) / (650.0 * pixAng);
        c += float3(0.75, 0.8, 0.95) * exp(-d * d * 1.5) * 0.22 * (0.5 + 0.5 * hash13(id + 5));
    }
    // Ultra: third, finest star layer (dense faint field)
    p = rd * 1400.0; id = floor(p); h = hash13(id + 41);
    if (q >= 3 && h > 0.993)
    {
        float d = length(p - id - 0.5) / (1400.0 * pixAng);
        c += lerp(float3(0.7, 0.78, 1.0), float3(1.0, 0.85, 0.7), hash13(id + 9)) * exp(-d * d * 1.6) * 0.14;
    }
    return c;
}

// ================= Sun =================
float3 sunSurface(float3 n, float t, int oct)
{
    float3 q = rotY(n, t * 0.04) * 2.4;
    float w = fbm(q + float3(0, t * 0.1, 0), oct);
    float f = fbm(q * 1.8 + w * 2.5 - float3(t * 0.07, 0, 0), oct);
    float gran = noise3(n * 42 + t * 0.6) * 0.5 + noise3(n * 85 - t * 0.4) * 0.5;
    float v = saturate(f * 1.25 - 0.1 + gran * 0.16);
    float spot = smoothstep(0.73, 0.8, fbm(rotY(n, t * 0.04) * 3.5 + 11, 3));
    float3 c = lerp(float3(0.42, 0.03, 0.0), float3(1.0, 0.22, 0.0), smoothstep(0.1, 0.45, v));
    c = lerp(c, float3(1.0, 0.55, 0.08), smoothstep(0.45, 0.7, v));
    c = lerp(c, float3(1.0, 0.88, 0.55), smoothstep(0.78, 0.97, v));
    c *= 1 - 0.8 * spot;
    return c * (0.85 + 1.25 * v);
}

// ================= planet surfaces (ln = local normal) =================
float3 albedo(int i, float3 ln, float t, int oct, out float spec, out float3 night, out float cloud)
{
    spec = 0; night = 0; cloud = 0;
    float lat = ln.y;
    if (i == 2)   // Earth
    {
        float land = fbm(ln * 2.2, oct);
        float3 ocean = lerp(float3(0.01, 0.05, 0.2), float3(0.04, 0.22, 0.5), smoothstep(0.3, 0.5, land));
        float h = smoothstep(0.5, 0.75, land);
        float3 ground = abs(lat) > 0.55 ? lerp(float3(0.22, 0.28, 0.14), float3(0.5, 0.45, 0.32), h)
                                        : lerp(float3(0.1, 0.32, 0.09), float3(0.74, 0.6, 0.36), h);
        float isLand = smoothstep(0.49, 0.51, land);
        float3 c = lerp(ocean, ground, isLand);
        spec = 1 - isLand;
        c = lerp(c, float3(0.95, 0.97, 1), smoothstep(0.82, 0.9, abs(lat) + 0.05 * noise3(ln * 9)));
        float cl = fbm(rotY(ln, t * 0.02) * float3(2.2, 4.2, 2.2) + float3(0, 0, t * 0.015), oct);
        cloud = smoothstep(0.5, 0.72, cl);
        night = isLand * float3(1.0, 0.72, 0.35) * smoothstep(0.6, 0.78, fbm(ln * 26.0, 3)) * (1 - cloud) * 1.6;
        spec *= 1 - cloud;
        return lerp(c, float3(1, 1, 1), cloud);
    }
    if (i == 4)   // Jupiter
    {
        float turb = fbm(float3(ln.x * 2.2, lat * 14.0, ln.z * 2.2) + float3(t * 0.02, 0, 0), oct);
        float b = sin(lat * 21.0 + (turb - 0.5) * 3.2) * 0.5 + 0.5;
        float hue = cos(lat * 7.0) * 0.5 + 0.5;
        float3 c = lerp(lerp(float3(0.55, 0.32, 0.18), float3(0.72, 0.5, 0.32), hue), lerp(float3(0.93, 0.86, 0.72), float3(0.98, 0.94, 0.86), hue), b);
        float3 gc = normalize(float3(0.75, -0.36, 0.55));
        float d = length((ln - gc) * float3(1, 2.3, 1)) + (fbm(ln * 16, 3) - 0.5) * 0.06;
        c = lerp(float3(0.78, 0.3, 0.16), c, smoothstep(0.14, 0.22, d));
        c = lerp(float3(0.96, 0.93, 0.88), c, smoothstep(0.035, 0.05, length((ln - normalize(float3(-0.4, -0.52, 0.75))) * float3(1, 2, 1))));
        return c;
    }
    if (i == 5)   // Saturn
    {
        float turb = fbm(float3(ln.x * 2, lat * 10.0, ln.z * 2) + float3(t * 0.015, 0, 0), oct);
        float b = sin(lat * 17.0 + (turb - 0.5) * 1.6) * 0.5 + 0.5;
        return lerp(float3(0.72, 0.6, 0.4), float3(0.95, 0.88, 0.68), b) * (0.92 + 0.08 * cos(lat * 3.0));
    }
    if (i == 6)   // Uranus
        return lerp(float3(0.5, 0.82, 0.86), float3(0.7, 0.92, 0.94), smoothstep(-0.2, 0.9, lat) + 0.04 * sin(lat * 18.0));
    if (i == 7)   // Neptune
    {
        float turb = fbm(float3(ln.x * 2, lat * 8.0, ln.z * 2) + float3(t * 0.03, 0, 0), oct);
        float3 c = lerp(float3(0.1, 0.22, 0.65), float3(0.22, 0.4, 0.92), sin(lat * 11.0 + turb * 3.0) * 0.5 + 0.5);
        c = lerp(float3(0.05, 0.1, 0.35), c, smoothstep(0.1, 0.17, length((ln - normalize(float3(0.6, -0.3, 0.74))) * float3(1, 2.2, 1))));
        float st = fbm(float3(ln.x * 0.6, lat * 14.0, ln.z * 0.6), 4);
        return lerp(c, float3(0.9, 0.94, 1), smoothstep(0.66, 0.8, st));
    }
    if (i == 1)   // Venus
    {
        float w = fbm(ln * 2.0 + float3(t * 0.03, 0, 0), 3);
        return lerp(float3(0.78, 0.6, 0.34), float3(0.98, 0.9, 0.7), fbm(float3(ln.x * 0.8 + w, lat * 3.5, ln.z * 0.8), oct));
    }
    if (i == 3)   // Mars
    {
        float m = fbm(ln * 3.5, oct);
        float3 c = lerp(float3(0.42, 0.13, 0.05), float3(0.85, 0.42, 0.2), m);
        c = lerp(c, float3(0.3, 0.1, 0.05), smoothstep(0.55, 0.7, fbm(ln * 1.8 + 5, 4)) * 0.7);
        return lerp(c, float3(0.97, 0.95, 0.93), smoothstep(0.86, 0.92, abs(lat)));
    }
    if (i == 9)  return lerp(float3(0.85, 0.7, 0.25), float3(0.95, 0.9, 0.55), fbm(ln * 4, 4)) * (1 - 0.5 * smoothstep(0.65, 0.75, fbm(ln * 9, 3)));
    if (i == 10) return lerp(float3(0.82, 0.76, 0.66), float3(0.95, 0.93, 0.9), fbm(ln * 3, 4));
    if (i == 11) return lerp(float3(0.4, 0.37, 0.33), float3(0.7, 0.66, 0.6), fbm(ln * 3.5, 4));
    if (i == 12) return float3(0.3, 0.28, 0.26) * (0.7 + 0.6 * fbm(ln * 5, 4));
    // Mercury (0) / Moon (8) / flyby asteroid (20): rock + craters
    float r = fbm(ln * 5.0, oct);
    float3 base = i == 8 ? lerp(float3(0.62, 0.62, 0.6), float3(0.35, 0.35, 0.36), smoothstep(0.48, 0.58, fbm(ln * 2.0 + 3, 4)))
                : i == 20 ? lerp(float3(0.25, 0.22, 0.2), float3(0.48, 0.43, 0.38), r)
                          : lerp(float3(0.42, 0.39, 0.36), float3(0.66, 0.62, 0.58), r);
    float cr = 1;
    if (oct >= 5) cr = craters(ln * (i == 8 ? 4.0 : 5.5));   // craters only at full detail
    return base * (0.75 + 0.5 * r) * cr;
}

float3 raySegD(float3 ro, float3 rd, float3 a, float3 b)   // (distance, 0..1 along segment, distance along ray)
{
    float3 ba = b - a;
    float s = 0, tr = 0;
    [unroll] for (int k = 0; k < 3; k++)
    {
        tr = max(dot(a + ba * s - ro, rd), 0);
        s = saturate(dot(ro + rd * tr - a, ba) / max(dot(ba, ba), 1e-6));
    }
    tr = max(dot(a + ba * s - ro, rd), 0);
    return float3(length(ro + rd * tr - (a + ba * s)), s, tr);
}

float3 aces(float3 x) { return saturate((x * (2.51 * x + 0.03)) / (x * (2.43 * x + 0.59) + 0.14)); }

float4 main(float4 pos : SV_Position) : SV_Target
{
    float t = g.x; int lod = (int)g.w; int oct = 3 + lod; float2 res = g.yz; float seed = g2.x;   // lod = detail level 0..2
    float2 uv = (pos.xy - 0.5 * res) / res.y; uv.y = -uv.y;
    float asp = res.x / res.y;

    // ---- Camera: frames every orbit (Neptune incl.), drifts slowly like a film shot ----
    const float FL = 1.5;
    float pixAng = 1.0 / (res.y * FL);
    float el = 0.34 + 0.025 * sin(t * 0.05), az = 0.22 * sin(t * 0.031);
    float th = 0.5 * asp / FL, tv = 0.5 / FL, R = 7.15;
    float D = 0.84 * max(R * cos(el) + R * sin(el) / (tv * 0.92), sqrt(pow(R / (th * 0.92), 2) + pow(R * cos(el), 2)));
    float3 ro = float3(sin(az) * cos(el), sin(el), cos(az) * cos(el)) * D;
    float3 ta = float3(sin(az), 0, cos(az)) * R * 0.12;
    float3 fw = normalize(ta - ro), rt = normalize(cross(fw, float3(0, 1, 0))), up = cross(rt, fw);
    float3 rd = normalize(uv.x * rt + uv.y * up + FL * fw);

    // ---- Random events (seeded per launch) ----
    // Solar storm: flare on the surface -> coronal mass ejection; when aimed at Earth -> aurora at Earth's poles
    float sP = 22.0, sCyc = floor(t / sP), sStart = 1.5 + hash11(sCyc + seed) * 9.0, et = t - sCyc * sP - sStart;
    bool toEarth = hash11(sCyc * 1.7 + seed + 4.0) > 0.4;
    float4 eAt = bodyAt(2, sCyc * sP + sStart + 1.6);
    float3 fd = toEarth ? normalize(eAt.xyz + float3(0, 0.03, 0)) : normalize(rnd3(sCyc + seed + 1.0) - 0.5);
    float flareI = et > 0 ? smoothstep(0, 0.2, et) * exp(-et * 0.8) : 0;
    float cmeT = et - 0.3, rf = SR + max(cmeT, 0) * 0.85;
    float arrive = (ORB[2] - SR) / 0.85;
    float auroraI = toEarth ? smoothstep(arrive, arrive + 0.8, cmeT) * (1 - smoothstep(arrive + 5.0, arrive + 9.0, cmeT)) : 0;
    auroraI = max(auroraI, 0.12);   // faint permanent auroral oval

    // ---- Background ----
    float3 bg = bgSample(rd) + stars(rd, t, pixAng, lod);
    float3 col = bg;

    // ---- Nearest body, with half-pixel inflated silhouettes for anti-aliased edges ----
    float tHit = 1e9; int hit = -1; float cov = 0; float3 hn = 0;
    float sunCov = 0; float3 sunN = 0;
    {
        float tc = dot(-ro, rd); float dd = length(ro + rd * tc); float pix = tc * pixAng;
        if (tc > 0 && dd < SR + pix)
        {
            float tt = tc - sqrt(max(SR * SR - dd * dd, 0));
            sunCov = saturate((SR - dd) / pix + 0.5);
            sunN = dd < SR ? normalize(ro + rd * tt) : normalize(ro + rd * tc);
            tHit = tt; hit = 100; cov = sunCov; hn = sunN;
        }
    }
    [loop] for (int j = 0; j < 13; j++)
    {
        float4 b = B[j];
        float tc = dot(b.xyz - ro, rd);
        if (tc <= 0) continue;
        float3 cp = ro + rd * tc; float dd = length(cp - b.xyz); float pix = tc * pixAng;
        if (dd >= b.w + pix) continue;
        float tt = tc - sqrt(max(b.w * b.w - dd * dd, 0));
        if (tt < tHit) { tHit = tt; hit = j; cov = saturate((b.w - dd) / pix + 0.5); hn = dd < b.w ? normalize(ro + rd * tt - b.xyz) : normalize(cp - b.xyz); }
    }

    float3 sunShade = 0;
    if (sunCov > 0)
    {
        float mu = saturate(dot(sunN, -rd));
        sunShade = sunSurface(sunN, t, oct) * lerp(float3(0.85, 0.28, 0.06), float3(1, 1, 1), pow(mu, 0.5)) * (0.4 + 0.6 * pow(mu, 0.45));
        sunShade += float3(1.0, 0.92, 0.75) * flareI * 5.0 * exp(-(1 - dot(sunN, fd)) * 70.0);   // flare ribbon on the surface
    }
    if (hit == 100) col = lerp(bg, sunShade, cov);
    else if (hit >= 0)
    {
        float4 b = B[hit];
        float3 n = hn, p = b.xyz + n * b.w, L = normalize(-p);
        float3 ln = rotY(rotX(n, -TILT[hit]), -t * 2 * PI / SPIN[hit]);
        float spec, cloud; float3 night;
        float3 alb = albedo(hit, ln, t, oct, spec, night, cloud);
        float ndl = dot(n, L);
        bool gas = hit >= 4 && hit <= 7;
        float dif = gas ? saturate((ndl + 0.08) / 1.08) : saturate(ndl);
        if (hit == 5)   // Saturn ring shadow on the globe
        {
            float3 rn = float3(0, cos(TILT[5]), sin(TILT[5]));
            float tt = dot(b.xyz - p, rn) / dot(L, rn);
            if (tt > 0) { float rr = length(p + L * tt - b.xyz) / b.w; dif *= 1 - 0.65 * smoothstep(1.22, 1.3, rr) * smoothstep(2.32, 2.24, rr); }
        }
        float3 sunCol = float3(1.0, 0.95, 0.86) * 1.35;
        float3 hv = normalize(L - rd);
        float3 c = alb * (dif * sunCol + 0.03) + spec * pow(saturate(dot(n, hv)), 70) * saturate(ndl) * 0.9;
        c += night * smoothstep(0.12, -0.12, ndl);
        if (hit == 2)   // aurora curtains at both poles
        {
            float al = abs(ln.y);
            float ring = smoothstep(0.7, 0.8, al) * (1 - smoothstep(0.88, 0.96, al));
            float cur = 0.4 + 0.6 * noise3(float3(atan2(ln.z, ln.x) * 5.0, al * 12.0, t * 0.8));
            float3 ac = lerp(float3(0.15, 1.0, 0.45), float3(0.75, 0.3, 1.0), smoothstep(0.8, 0.9, al));
            c += ac * ring * cur * auroraI * (0.4 + 0.9 * smoothstep(0.2, -0.2, ndl)) * 1.4;
        }
        if (hit == 4 && ndl < 0.1)   // lightning flashes on Jupiter's night side
        {
            float3 lc = ln * 7.0; float3 li = floor(lc);
            float fl = step(0.985, hash13(li + floor(t * 6.0) * 13.1 + seed));
            c += float3(0.75, 0.85, 1.0) * fl * exp(-length(frac(lc) - 0.5) * 6.0) * 2.0;
        }
        if (hit < 8 && ATMS[hit] > 0)   // atmosphere scattering at the limb
        {
            float rim = pow(1 - saturate(dot(n, -rd)), 2.6);
            c += ATM[hit] * rim * saturate(ndl + 0.35) * ATMS[hit] * 1.1;
        }
        float3 behind = lerp(bg, sunShade, sunCov);
        col = lerp(behind, c, cov);
    }

    // ---- Orbit lines + asteroid belt on the ecliptic plane (screen-space AA via derivatives) ----
    {
        float tp = rd.y < -1e-4 ? -ro.y / rd.y : 0;
        float3 q = ro + rd * tp; float r = length(q.xz);
        float fr = fwidth(r) + 1e-5;
        float ang = atan2(q.z, q.x) + t * 0.012;
        float2 cell = float2(ang * 700.0 / (2 * PI), r * 90.0);
        float2 fc = fwidth(cell);
        if (tp > 0 && tp < tHit)
        {
            float lines = 0;
            [loop] for (int k = 0; k < 8; k++) lines += saturate(1.0 - abs(r - ORB[k]) / (fr * 1.1));
            col += float3(0.42, 0.56, 0.86) * lines * 0.11;
            float dens = exp(-pow((r - 3.35) / 0.15, 2));
            if (dens > 0.02)
            {
                float2 ci = floor(cell);
                float hh = hash12(ci + seed);
                float2 off = float2(hash12(ci + 3.7), hash12(ci + 9.1)) * 0.5 + 0.25;
                float dd = length(frac(cell) - off);
                float aa = max(max(fc.x, fc.y), 1e-4);
                float rock = saturate((0.16 - dd) / aa + 0.5) * saturate(0.6 / aa + 0.15);
                col += float3(0.85, 0.76, 0.66) * step(1 - 0.22 * dens, hh) * rock * 0.9;
                col += float3(0.5, 0.44, 0.38) * dens * 0.03;
            }
        }
    }

    // ---- Rings: Saturn (Cassini division, lit / shadowed, soft band edges) + faint Uranus ----
    [loop] for (int ri = 0; ri < 2; ri++)
    {
        int pi = ri == 0 ? 5 : 6;
        float4 b = B[pi];
        float3 rn = float3(0, cos(TILT[pi]), sin(TILT[pi]));
        float den = dot(rd, rn);
        if (abs(den) < 1e-4) continue;
        float tr = dot(b.xyz - ro, rn) / den;
        if (tr <= 0 || tr >= tHit) continue;
        float3 q = ro + rd * tr; float rr = length(q - b.xyz) / b.w;
        float3 L = normalize(-q);
        float sh = sph(q, L, b.xyz, b.w).x > 0 ? 0.08 : 1.0;
        float lit = 0.35 + 0.65 * abs(dot(rn, L));
        if (ri == 0)
        {
            float x = (rr - 1.24) / 1.06;
            float a = 0.25 + saturate(x) * 1.2;
            a = lerp(a, 0.9, smoothstep(0.17, 0.23, x));
            a = lerp(a, 0.06, smoothstep(0.53, 0.57, x));
            a = lerp(a, 0.72, smoothstep(0.6, 0.64, x));
            a = lerp(a, 0.12, smoothstep(0.86, 0.89, x));
            a = lerp(a, 0.5, smoothstep(0.9, 0.93, x));
            a *= smoothstep(-0.03, 0.03, x) * smoothstep(1.03, 0.95, x);
            a *= 0.85 + 0.15 * sin(x * 40.0) * sin(x * 17.0 + 1.0);
            float3 rc = lerp(float3(0.5, 0.45, 0.4), float3(0.95, 0.87, 0.7), smoothstep(0.15, 0.25, x));
            rc = lerp(rc, float3(0.82, 0.74, 0.6), smoothstep(0.55, 0.62, x));
            col = lerp(col, rc * lit * sh * 1.25, saturate(a) * 0.92);
        }
        else
        {
            float a = 0.3 * exp(-pow((rr - 1.66) / 0.08, 2));
            col = lerp(col, float3(0.7, 0.85, 0.9) * lit * sh, a);
        }
    }

    // ---- Atmosphere halos outside the limb ----
    [loop] for (int k = 1; k < (lod >= 1 ? 8 : 1); k++)
    {
        float4 b = B[k];
        float tc = dot(b.xyz - ro, rd);
        if (tc <= 0 || tc > tHit + b.w) continue;
        float3 cp = ro + rd * tc; float d = length(cp - b.xyz);
        if (d < b.w) continue;
        float face = saturate(dot(normalize(cp - b.xyz), normalize(-b.xyz)) * 0.8 + 0.35);
        float3 ac = ATM[k];
        if (k == 2) ac = lerp(ac, float3(0.2, 1.0, 0.5), saturate(auroraI * 1.2) * smoothstep(0.5, 0.95, abs(normalize(cp - b.xyz).y)));
        col += ac * exp(-(d - b.w) / (b.w * 0.07)) * ATMS[k] * face * 0.6;
    }

    // ---- Sun: corona, streamers, prominences, solar wind, flare glow, CME ----
    {
        float tc = max(dot(-ro, rd), 0);
        float3 cp = ro + rd * tc; float dmin = length(cp);
        float e = max(dmin - SR, 0);
        float occl = (hit >= 0 && hit < 100 && tHit < tc) ? 0.12 : 1.0;
        if (hit == 100) occl = 1.0 - 0.75 * cov;   // the limb still gets the corona glow: no dark ring
        col += float3(1.0, 0.36, 0.06) * (exp(-e * 3.2) * 0.75 + exp(-e * 1.1) * 0.08 + exp(-e * 0.25) * 0.015) * occl;
        if (e < 2.6)   // only near the sun: these terms are ~0 further out (most of the screen skips the noise)
        {
            float3 dirc = normalize(cp + 1e-4);
            float ang = atan2(dot(dirc, up), dot(dirc, rt));
            float streak = 0, wind = 0;
            if (lod >= 1) { streak = pow(fbm(float3(ang * 3.0, 0.0, t * 0.03), 3), 2.0) * exp(-e * 1.9) * 0.4; wind = pow(noise3(float3(ang * 14.0, dmin * 2.5 - t * 2.2, seed)), 8.0) * exp(-e * 1.3) * 0.35; }
            float prom = 0;
            if (e < 1.1) { float flare = fbm(dirc * 4.0 + float3(0, 0, t * 0.3) - e * 1.7, oct); prom = smoothstep(0.52, 0.74, flare) * exp(-e * 4.2) * 2.6; }
            col += (float3(1.0, 0.36, 0.06) * streak + float3(1.0, 0.3, 0.04) * prom + float3(1.0, 0.65, 0.4) * wind) * occl;
            // Ultra: volumetric plasma loops — march 16 steps through the corona around the closest point of the ray
            if (lod >= 3)
            {
                float acc = 0;
                [loop] for (int vi = 0; vi < 16; vi++)
                {
                    float tt = tc + (vi - 8) * 0.09;
                    if (tt <= 0 || tt > tHit) continue;
                    float3 vp = ro + rd * tt; float rr = length(vp);
                    if (rr < SR) continue;
                    float n = fbm(normalize(vp) * 5.5 + float3(0, 0, t * 0.22) - rr * 1.4, 4);
                    acc += smoothstep(0.55, 0.82, n) * exp(-(rr - SR) * 2.6);
                }
                col += float3(1.0, 0.38, 0.06) * acc * 0.16 * occl;
            }
        }
        if (flareI > 0.001)   // flare flash
        {
            float3 fp = fd * SR * 1.03;
            float vis = dot(fd, normalize(ro)) > -0.15 ? 1.0 : 0.15;
            float df = raySegD(ro, rd, fp, fp).x;
            col += float3(1.0, 0.85, 0.6) * flareI * (exp(-df * df * 300.0) * 3.0 + exp(-df * 5.0) * 0.5) * vis * occl;
        }
        if (cmeT > 0 && cmeT < 9)   // coronal mass ejection: expanding plasma bubble + feeding stream
        {
            float3 cc = fd * rf; float s = 0.14 + (rf - SR) * 0.32;
            float tcc = dot(cc - ro, rd); float3 cq = ro + rd * tcc;
            float3 lp = (cq - cc) / s;
            float d = length(lp);
            if (d < 2.5)
            {
                float nz = fbm(lp * 1.6 + fd * t * 0.6 + seed, 4);
                float shell = exp(-pow((d - 0.75) / 0.4, 2)) * pow(nz * 1.6, 2.0) + exp(-d * d * 3.0) * 0.25;
                float fade = smoothstep(0, 0.4, cmeT) * exp(-cmeT * 0.32) * (tcc < tHit ? 1.0 : 0.1);
                float3 cmc = lerp(float3(1.0, 0.42, 0.1), float3(1.0, 0.72, 0.45), saturate((rf - SR) / 1.5));
                cmc = lerp(cmc, float3(0.6, 0.72, 1.0), saturate((rf - SR - 1.8) / 2.5));
                col += cmc * shell * fade * 0.85;
            }
            float3 st = raySegD(ro, rd, fd * SR, cc);
            col += float3(1.0, 0.5, 0.2) * exp(-st.x * st.x / (s * s * 0.15)) * (1 - st.y) * exp(-cmeT * 0.45) * 0.4 * occl;
        }

        // lens flare: anamorphic streak + ghosts along the sun-to-centre axis (brighter during a flare)
        float3 sv = -ro; float sz = dot(sv, fw);
        if (sz > 0)
        {
            float2 sp = float2(dot(sv, rt), dot(sv, up)) / sz * FL;
            float vis = (occl > 0.5 ? 1.0 : 0.2) * (1 + flareI * 3.0);
            float2 dv = uv - sp;
            col += float3(0.45, 0.6, 1.0) * exp(-abs(dv.y) * 220.0) * exp(-abs(dv.x) * 2.2) * 0.14 * vis;
            col += float3(1.0, 0.75, 0.45) * exp(-length(dv) * 7.0) * 0.12 * vis;
            [unroll] for (int gI = 1; gI <= 3; gI++)
            {
                float2 gp = sp * (1.0 - gI * 0.75);
                float gr = 0.02 + gI * 0.025;
                float gd = length(uv - gp);
                float3 gc = gI == 1 ? float3(0.3, 0.6, 1.0) : gI == 2 ? float3(1.0, 0.5, 0.3) : float3(0.4, 1.0, 0.6);
                col += gc * smoothstep(gr, gr * 0.6, gd) * 0.025 * vis;
            }
        }
    }

    // ---- Comet: new random orbit every pass; ion (blue) + dust (gold) tails away from the sun ----
    {
        float cP = 70.0, cCyc = floor(t / cP);
        float M = (t - cCyc * cP) * 2 * PI / cP + PI * 0.55;
        float aE = 4.6 + hash11(cCyc + seed + 40) * 1.4, ecc = 0.55 + hash11(cCyc + seed + 41) * 0.2;
        float3 cpos = float3((cos(M) - ecc) * aE, 0, sqrt(1 - ecc * ecc) * sin(M) * aE);
        float inc = (hash11(cCyc + seed + 42) - 0.5) * 0.9, rot = hash11(cCyc + seed + 43) * 2 * PI;
        cpos = rotY(rotX(cpos, inc), rot);
        float3 vel = normalize(rotY(rotX(float3(-sin(M), 0, sqrt(1 - ecc * ecc) * cos(M)), inc), rot));
        float3 away = normalize(cpos); float r = length(cpos);
        float tl = clamp(6.0 / r, 0.8, 3.5);
        float3 head = raySegD(ro, rd, cpos, cpos);
        if (head.x < tl * 1.5 + 0.5)   // only pixels near the comet
        {
        float3 ion = raySegD(ro, rd, cpos, cpos + away * tl * 1.4);
        float3 dust = raySegD(ro, rd, cpos, cpos + normalize(away - vel * 0.5) * tl);
        float sc = D / 15.0;
        float wI = (0.012 + ion.y * 0.05) * sc, wD = (0.02 + dust.y * 0.16) * sc;
        float vis = (head.z < tHit) ? 1.0 : 0.0;
        float3 cc = float3(0.45, 0.7, 1.0) * exp(-ion.x * ion.x / (wI * wI)) * (1 - ion.y) * 1.4;
        cc += float3(1.0, 0.88, 0.65) * exp(-dust.x * dust.x / (wD * wD)) * pow(1 - dust.y, 1.6);
        cc += float3(0.9, 0.95, 1.0) * (exp(-head.x / (0.008 * sc)) * 2.5 + exp(-head.x / (0.05 * sc)) * 0.35);
        col += cc * vis * smoothstep(9.0, 4.0, r);
        }
    }

    // ---- Nova / supernova: a distant star suddenly flares with diffraction spikes ----
    {
        float nP = 40.0, nCyc = floor(t / nP), nt = t - nCyc * nP - (4.0 + hash11(nCyc + seed + 60) * 24.0);
        if (nt > 0 && nt < 9 && hit < 0)
        {
            float2 sp = (float2(hash11(nCyc + seed + 61), hash11(nCyc + seed + 62)) - 0.5) * float2(asp * 0.9, 0.85);
            float2 dv = (uv - sp) * res.y;
            float I = smoothstep(0, 0.35, nt) * exp(-nt * 0.45);
            float core = exp(-dot(dv, dv) * 0.12) * 3.0 + exp(-length(dv) * 0.1) * 0.5;
            float spikes = exp(-abs(dv.x) * 0.9) * exp(-abs(dv.y) * 0.035) + exp(-abs(dv.y) * 0.9) * exp(-abs(dv.x) * 0.035);
            col += lerp(float3(0.75, 0.85, 1.0), float3(1.0, 0.8, 0.6), hash11(nCyc + seed + 63)) * (core + spikes * 0.6) * I;
        }
    }

    // ---- Meteors: sporadic + random showers radiating from one point ----
    if (hit < 0)
    {
        float bP = 30.0, bCyc = floor(t / bP), bt = t - bCyc * bP - (3.0 + hash11(bCyc + seed + 70) * 18.0);
        bool burst = bt > 0 && bt < 6.0;
        float2 radiant = (float2(hash11(bCyc + seed + 71), hash11(bCyc + seed + 72)) - 0.5) * float2(asp * 0.8, 0.6) + float2(0, 0.15);
        [loop] for (int k = 0; k < 8; k++)
        {
            if (k >= 2 && !burst) break;
            float P = burst && k >= 2 ? 0.9 + k * 0.23 : 5.0 + k * 1.9;
            float cyc = floor((t + k * 2.3) / P), lt = frac((t + k * 2.3) / P) * P;
            float life = burst && k >= 2 ? 0.55 : 0.8;
            if (lt >= life) continue;
            float2 s0, dir;
            if (burst && k >= 2)
            {
                float a = hash12(float2(cyc, k + seed)) * 2 * PI;
                dir = float2(cos(a), sin(a));
                s0 = radiant + dir * (0.05 + hash12(float2(k, cyc + seed)) * 0.25);
            }
            else
            {
                s0 = float2(hash12(float2(cyc, k + seed)) * 2.4 - 1.2, 0.2 + hash12(float2(k, cyc + seed)) * 0.25);
                dir = normalize(float2(-0.7 - hash12(float2(cyc, k + 9 + seed)) * 0.5, -0.45));
            }
            float2 hp = s0 + dir * lt * 1.1;
            float2 tp2 = hp - dir * 0.16;
            float2 pa = uv - tp2, ba = hp - tp2;
            float hh = saturate(dot(pa, ba) / dot(ba, ba));
            float dpx = length(pa - ba * hh) * res.y;
            float fade = smoothstep(0.0, 0.08, lt) * smoothstep(life, life * 0.55, lt);
            col += float3(0.85, 0.92, 1.0) * exp(-dpx * dpx * 0.7) * hh * hh * fade * 1.5;
        }
    }

    // ---- Asteroid flyby close to the camera (random) ----
    {
        float aP = 38.0, aCyc = floor(t / aP), at = t - aCyc * aP - (4.0 + hash11(aCyc + seed + 80) * 22.0);
        if (at > 0 && at < 7)
        {
            float side = hash11(aCyc + seed + 81) > 0.5 ? 1 : -1;
            float3 ac = ro + fw * 6.0 + rt * side * lerp(-5.5, 5.5, at / 7.0) + up * (hash11(aCyc + seed + 82) - 0.5) * 2.0;
            float ar = 0.24 + hash11(aCyc + seed + 83) * 0.12;
            float tc = dot(ac - ro, rd); float3 cp = ro + rd * tc; float dd = length(cp - ac); float pix = tc * pixAng;
            if (tc > 0 && dd < ar + pix)
            {
                float tt = tc - sqrt(max(ar * ar - dd * dd, 0));
                float3 n = dd < ar ? normalize(ro + rd * tt - ac) : normalize(cp - ac);
                float3 ln = rotY(rotX(n, at * 1.1), at * 0.7);
                float s0, cl; float3 nl;
                float3 alb = albedo(20, ln * 1.6, t, oct, s0, nl, cl);
                float3 L = normalize(-ac);
                float3 c = alb * (saturate(dot(n, L)) * 1.3 + 0.025);
                col = lerp(col, c, saturate((ar - dd) / pix + 0.5));
            }
        }
    }

    // ---- Post: tone map, grade, vignette, grain ----
    col = aces(col * 1.1);
    col = pow(col, 1.0 / 2.2);
    col = lerp(dot(col, float3(0.299, 0.587, 0.114)).xxx, col, 1.08);
    col *= 1.0 - 0.28 * dot(uv * float2(0.75, 1.0), uv * float2(0.75, 1.0));
    col += (hash12(pos.xy + frac(t * 7.13) * 371.0) - 0.5) * 0.01;
    return float4(saturate(col), 1);
}
";

    /// <summary>
    /// Field-for-field layout of D3D11_BUFFER_DESC. Sequential layout keeps the six uints in
    /// declaration order so the struct can be passed to native code by pointer. A constant buffer
    /// built from ConstFloats needs ByteWidth 60·4 = 240.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }
    /// <summary>
    /// Layout of D3D11_SAMPLER_DESC. The four floats between ComparisonFunc and MinLOD stand in for
    /// the native four-float array, so the struct holds no managed array and keeps a fixed layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SamplerDesc { public uint Filter, AddressU, AddressV, AddressW; public float MipLODBias; public uint MaxAnisotropy, ComparisonFunc; public float B0, B1, B2, B3, MinLOD, MaxLOD; }
    /// <summary>
    /// Layout of D3D11_TEXTURE2D_DESC, with the nested sample description written out as
    /// SampleCount and SampleQuality so the fields stay in native order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Tex2DDesc { public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags; }

    /// <summary>
    /// One Direct3D 11 session that keeps the scene's resources alive between frames — the shaders,
    /// the constant buffer, the sampler and the equirect star-background texture.
    /// </summary>
    internal sealed class Gpu : IDisposable
    {
        /// <summary>
        /// Raw COM interface pointers kept as nint: the three compiled blobs, the vertex shader,
        /// the frame and bake pixel shaders, and the constant buffer. The rest are the background
        /// texture, its render-target view that bake writes through, its shader-resource view read
        /// at t0, and the sampler bound at s0. Each starts at zero until created, and Dispose hands
        /// every one to Release.
        /// </summary>
        nint _vsBlob, _psBlob, _bakeBlob, _vs, _ps, _bakePs, _cb, _bgTex, _bgRtv, _bgSrv, _smp;
        /// <summary>
        /// Drawn once per instance in [0, 977) and readonly, so it stays fixed for the session. In
        /// the shader the seed g2.x shifts bakeBg's noise lookups by seed·(0.37, 0.11, 0.23). It is
        /// also added inside the hashes that pick storm timing and aim, comet orbits, novae, meteor
        /// showers, the flyby, belt rocks and Jupiter's lightning, so each launch gets its own sky
        /// and event schedule. Example: seed 100 moves the nebula sample point by (37, 11, 23).
        /// </summary>
        readonly float _seed = (float)(Random.Shared.NextDouble() * 977);
        public string Error = "";

        /// <summary>The fullscreen-triangle vertex shader used by every scene (this one included).</summary>
        public static string FullscreenVs => VsHlsl;

        /// <summary>
        /// Passes all eleven stored pointers to Release, in the three groups below.
        /// </summary>
        public void Dispose()
        {
            // The sampler and both views of the background texture go before the texture they were
            // made from.
            Release(ref _smp); Release(ref _bgSrv); Release(ref _bgRtv); Release(ref _bgTex);
            // Next the constant buffer and the three shader objects.
            Release(ref _cb); Release(ref _bakePs); Release(ref _ps); Release(ref _vs);
            // The compiled bytecode blobs go last, after the shaders built from them.
            Release(ref _bakeBlob); Release(ref _psBlob); Release(ref _vsBlob);
        }
    }

    /// <summary>
    /// Forwards object pointer o and index i to GpuStress.VFn and returns its raw pointer
    /// unchanged.
    /// </summary>
    static unsafe void* Fn(nint o, int i) => GpuStress.VFn(o, i);
    /// <summary>
    /// Passes the field by ref, so GpuStress.ReleaseCom works on the caller's own variable rather
    /// than a copy.
    /// </summary>
    static void Release(ref nint o) => GpuStress.ReleaseCom(ref o);

    /// <summary>
    /// Warm the shader cache for this scene (vertex + both pixel versions) so the screensaver never has to
    /// stop and compile — call it from the app at startup, before the idle timer can fire.
    /// </summary>
    internal static void Prewarm()
    {
        // Vertex entry main under profile vs_4_0; every scene uses this source through
        // FullscreenVs.
        GpuStress.CompileToCache(VsHlsl, "main", "vs_4_0");
        // Frame shader: entry main of Hlsl under ps_4_0.
        GpuStress.CompileToCache(Hlsl, "main", "ps_4_0");
        // The same Hlsl text again with entry bake. It shares the hash and fbm helpers but only
        // renders the background for the equirect texture. Both entries sit in one source, so an
        // edit to a shared helper changes both compiled shaders.
        GpuStress.CompileToCache(Hlsl, "bake", "ps_4_0");
    }

    /// <summary>
    /// Per-frame body geometry: centre + radius for all 13 (planets + moons). Computed once per
    /// frame on the CPU and uploaded in the constant buffer, so the shader doesn't repeat the sin/cos per
    /// body for every screen pixel.
    /// </summary>
    static unsafe void Bodies(float t, float* o)
    {
        // Writes 13 float4 slots, 52 floats in all, laid out as the shader's B[13]. The caller
        // must pass room for at least that many. Indices 0 to 7 are the planets, 8 the Moon and 9
        // to 12 Jupiter's four moons, the order every shader table uses.
        for (int j = 0; j < 13; j++)
        {
            // Orbital angle in radians, computed in double and cast only when stored: phase plus
            // t·2π/period. Example: Earth (j 2) at t 15 gives 4.0 + 15·2π/30 = 4.0 + π ≈ 7.14,
            // half an orbit past its start.
            double a = Ph[j] + t * 2 * Math.PI / Per[j];
            // Circle in the y = 0 plane with z = −sin·r, the same convention as the shader's
            // bodyAt. That lets the storm's aim at Earth, which the shader computes with bodyAt,
            // land on the sphere placed here. Example: a = 0 puts the body at (Orb, 0, 0).
            double bx = Math.Cos(a) * Orb[j], bz = -Math.Sin(a) * Orb[j];
            // Height above the ecliptic; planets stay at 0 and only moons get a lift below.
            double bzy = 0;
            // For moons, Orb, Per and Ph describe a circle around the parent planet, not around
            // the Sun.
            if (j >= 8)
            {
                // The Moon (8) circles Earth (2), and 9 to 12 circle Jupiter (4). By this test,
                // any further index from 9 up would also be placed around Jupiter.
                int par = j == 8 ? 2 : 4;
                // Parent angle by the planet formula, so the moon's centre follows its parent's
                // drawn position exactly.
                double ap = Ph[par] + t * 2 * Math.PI / Per[par];
                // Parent position plus the moon's own offset. Example: Ganymede (Orb 0.96) around
                // Jupiter (Orb 4.1) stays between 3.14 and 5.06 from the Sun.
                bx = Math.Cos(ap) * Orb[par] + Math.Cos(a) * Orb[j];
                // A lift of 0.02·Orb, matching the 0.02 in bodyAt; for the Moon that is 0.02·0.36
                // = 0.0072.
                bzy = 0.02 * Orb[j];
                // The same −sin sign as the planet branch, for both the parent and the moon terms.
                bz = -Math.Sin(ap) * Orb[par] - Math.Sin(a) * Orb[j];
            }
            // xyz is the centre and w the radius, the float4 form main reads from B[j]. main uses
            // w as the radius both for the hit and for the half-pixel coverage that smooths edges,
            // and keeps the nearest hit.
            o[j * 4] = (float)bx; o[j * 4 + 1] = (float)bzy; o[j * 4 + 2] = (float)bz; o[j * 4 + 3] = Rad[j];
        }
    }

    // Orbit radii for the analytic ray-sphere tests (scene units; Earth orbit = 2.3)
    static readonly float[] Orb = { 1.35f, 1.8f, 2.3f, 2.8f, 4.1f, 5.25f, 6.15f, 6.75f, 0.36f, 0.68f, 0.8f, 0.96f, 1.14f };
    /// <summary>
    /// Body radii in scene units, in the same index order. The Sun is absent because the shader
    /// keeps it at the origin with radius SR 0.7 and tests it before the body loop. Neptune's orbit
    /// 6.75 plus radius 0.25 reaches 7.0, inside the R 7.15 the camera frames. Saturn's ring spans
    /// ring-plane distance 1.24 to 2.30 body radii, so with 0.38 it covers about 0.47 to 0.87.
    /// These four tables must equal the shader's ORB, RAD, PER and PH, because orbit lines, CME
    /// arrival and the storm's aim read the shader copies.
    /// </summary>
    static readonly float[] Rad = { 0.11f, 0.19f, 0.2f, 0.14f, 0.46f, 0.38f, 0.26f, 0.25f, 0.055f, 0.03f, 0.028f, 0.042f, 0.038f };
    /// <summary>
    /// Orbital periods in units of t: a body completes one orbit each time t advances by Per[j],
    /// from Mercury's 14 to Neptune's 120. For the moons, the shader's SPIN table holds these same
    /// values, so each moon's surface turns once per orbit.
    /// </summary>
    static readonly float[] Per = { 14, 22, 30, 40, 60, 80, 100, 120, 8, 4, 5.5f, 7.5f, 10 };
    /// <summary>
    /// Starting angle in radians at t = 0. The storm aims at Earth's position from bodyAt 1.6 time
    /// units after the flare starts. Its front rf = 0.7 + 0.85·cmeT reaches Earth's distance 2.3 at
    /// cmeT = (2.3 − 0.7)/0.85 ≈ 1.88, when the aurora begins to rise.
    /// </summary>
    static readonly float[] Ph = { 0.3f, 2.1f, 4.0f, 1.2f, 5.3f, 0.7f, 3.3f, 2.4f, 1.0f, 0f, 1.7f, 3.4f, 5.1f };

    /// <summary>
    /// Six floats in the order of D3D11_VIEWPORT: top-left corner, width, height, then the minimum
    /// and maximum depth.
    /// </summary>
    struct Viewport { public float X, Y, W, H, MinDepth, MaxDepth; }
}

/*
 * Draws one frame per call to Draw. Init builds the shader program and gives every shape kind the
 * same box mesh. Draw then takes the poses and palette at time t from Choreo, clears to the
 * palette's background, and draws each shape with its own model matrix, colour and glow. Init must
 * run once, with a current OpenGL 3.3 context, before any Draw.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace SynthSaver
{
    // Draws what Choreo computes: one mesh per shape, coloured from the palette, lit by one light, glowing.
    internal class Renderer
    {
        /// <summary>
        /// Normals are turned by the model's upper 3x3 only, so translation doesn't affect them,
        /// and they are renormalised per fragment.
        /// </summary>
        const string VS = @"#version 330 core
layout(location = 0) in vec3 pos; layout(location = 1) in vec3 nrm;
uniform mat4 model, viewProj; out vec3 n;
void main() { n = mat3(model) * nrm; gl_Position = viewProj * model * vec4(pos, 1.0); }";
        /// <summary>
        /// The light direction is fixed in world space. Brightness is 0.2 ambient, plus 0.6 times
        /// the diffuse term, plus 0.5 times glow, so a fully lit, fully glowing face gets 1.3 times
        /// its colour.
        /// </summary>
        const string FS = @"#version 330 core
in vec3 n; uniform vec3 col; uniform float glow; out vec4 o;
void main() { float d = max(dot(normalize(n), normalize(vec3(0.4, 0.8, 0.6))), 0.0); o = vec4(col * (0.2 + 0.6 * d + 0.5 * glow), 1.0); }";

        readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
        int prog, uModel, uViewProj, uCol, uGlow;

        public void Init()
        {
            prog = GL.CreateProgram();
            GL.AttachShader(prog, Shader(ShaderType.VertexShader, VS));
            GL.AttachShader(prog, Shader(ShaderType.FragmentShader, FS));
            GL.LinkProgram(prog);
            uModel = GL.GetUniformLocation(prog, "model"); uViewProj = GL.GetUniformLocation(prog, "viewProj");
            uCol = GL.GetUniformLocation(prog, "col"); uGlow = GL.GetUniformLocation(prog, "glow");
            Mesh box = Placeholder.Box();
            // Every kind shares one box object, so its GL buffers are created only once.
            for (int k = 0; k < meshes.Length; k++) meshes[k] = box;
            GL.Enable(EnableCap.DepthTest);
        }

        static int Shader(ShaderType type, string src)
        {
            int s = GL.CreateShader(type), ok;
            GL.ShaderSource(s, src); GL.CompileShader(s);
            GL.GetShader(s, ShaderParameter.CompileStatus, out ok);
            if (ok == 0) throw new InvalidOperationException(GL.GetShaderInfoLog(s));
            return s;
        }

        public void Draw(Choreo ch, double t, int w, int h)
        {
            // The aspect is set from the viewport each frame, so the projection below matches the
            // window.
            ch.Aspect = w / (float)h;
            Pose[] ps; float swoop;
            int n = ch.Evaluate(t, out ps, out swoop);
            float[] pal = ch.Palette(t);
            GL.Viewport(0, 0, w, h);
            // Palette entries 6 to 8 are the background, scaled by 1 + swoop; a swoop of 0.5
            // clears to 1.5 times that colour.
            GL.ClearColor(pal[6] * (1f + swoop), pal[7] * (1f + swoop), pal[8] * (1f + swoop), 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.UseProgram(prog);
            // Camera at (0, 0, CAM_D) looking at the origin: the z = 0 plane shows y in [-1, 1].
            Matrix4 vp = Matrix4.LookAt(0f, 0f, Choreo.CAM_D, 0f, 0f, 0f, 0f, 1f, 0f)
                       * Matrix4.CreatePerspectiveFieldOfView(2f * (float)Math.Atan(1f / Choreo.CAM_D), ch.Aspect, 0.1f, 50f);
            // OpenTK matrices use row vectors, so view * projection applies the view first, and
            // the matrix is uploaded untransposed.
            GL.UniformMatrix4(uViewProj, false, ref vp);
            var c = new float[3];
            for (int i = 0; i < n; i++)
            {
                int k = ch.Kind[i]; Mesh m = meshes[k]; Pose p = ps[i];
                // For the box, Norm is 1/sqrt(3), so its corners land at distance S * KindSize
                // from the shape's centre.
                float s = p.S * ch.KindSize(k) * m.Norm;
                V3 x = Choreo.Rot(p.R, new V3(s, 0f, 0f)), y = Choreo.Rot(p.R, new V3(0f, s * (1f + 0.15f * p.A), 0f)), z = Choreo.Rot(p.R, new V3(0f, 0f, s));
                // The first three rows are the rotated, scaled x, y and z axes, with y stretched
                // by 1 + 0.15 * A. The last row is the position.
                var model = new Matrix4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, p.P.X, p.P.Y, p.P.Z, 1f);
                GL.UniformMatrix4(uModel, false, ref model);
                // Tint = 2 * which + amount: toward colour A (1), B (2), the background (3) or white (4).
                int which = (int)Math.Floor(p.Tint / 2f); float amt = p.Tint - 2f * which;
                // Even kinds start from colour A and odd kinds from colour B. For example, Tint
                // 6.85 gives which 3 and amt 0.85, so the colour moves 85% of the way to the
                // background.
                for (int j = 0; j < 3; j++)
                {
                    c[j] = pal[k % 2 * 3 + j];
                    if (p.Tint > 0f) c[j] += ((which == 4 ? 1f : pal[(which - 1) * 3 + j]) - c[j]) * amt;
                }
                GL.Uniform3(uCol, c[0], c[1], c[2]);
                GL.Uniform1(uGlow, p.Glow);
                GL.BindVertexArray(m.Vao);
                // Verts counts indices, read as 16-bit values from the element buffer that the
                // mesh's vertex array binds.
                GL.DrawElements(PrimitiveType.Triangles, m.Verts, DrawElementsType.UnsignedShort, IntPtr.Zero);
            }
        }
    }
}

/*
 * Builds a cube centred on the origin with corners at ±1 and flat per-face normals, as indexed
 * triangles, and uploads it to GL buffers; a GL context must be current.
 */
using System;
using OpenTK.Graphics.OpenGL;

namespace SynthSaver
{
    // Placeholder model: the ten kinds' models are not in the project, so every kind is drawn as this box.
    internal static class Placeholder
    {
        public static Mesh Box()
        {
            var v = new float[6 * 4 * 6];        // 6 faces x 4 corners x (position, normal)
            var ix = new ushort[6 * 6];
            ushort[] quad = { 0, 1, 3, 0, 3, 2 };
            for (int f = 0; f < 6; f++)
            {
                // Faces come in pairs per axis: 0 and 1 are +x and -x, 2 and 3 are +y and -y, 4
                // and 5 are +z and -z.
                int ax = f / 2; float sg = f % 2 == 0 ? 1f : -1f;
                for (int c = 0; c < 4; c++)
                {
                    int o = (f * 4 + c) * 6;
                    // Bit 0 of the corner picks -1 or 1 on the next axis and bit 1 does the same
                    // on the axis after it. The normal's other two components keep the array's
                    // zero.
                    v[o + ax] = sg; v[o + (ax + 1) % 3] = (c & 1) == 0 ? -1f : 1f; v[o + (ax + 2) % 3] = (c & 2) == 0 ? -1f : 1f;
                    v[o + 3 + ax] = sg;
                }
                for (int j = 0; j < 6; j++) ix[f * 6 + j] = (ushort)(f * 4 + quad[j]);
            }
            // There are 36 indices. Corners lie at distance sqrt(3), so Norm scales them to unit
            // distance.
            var m = new Mesh { Verts = ix.Length, Norm = 1f / (float)Math.Sqrt(3) };
            GL.GenVertexArrays(1, out m.Vao); GL.BindVertexArray(m.Vao);
            GL.GenBuffers(1, out m.Vbo); GL.BindBuffer(BufferTarget.ArrayBuffer, m.Vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(v.Length * 4), v, BufferUsageHint.StaticDraw);
            GL.GenBuffers(1, out m.Ibo); GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.Ibo);
            GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)(ix.Length * 2), ix, BufferUsageHint.StaticDraw);
            // The stride of 24 bytes is six floats: the position at offset 0 and the normal at
            // offset 12, matching shader locations 0 and 1.
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 24, 0); GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 24, 12); GL.EnableVertexAttribArray(1);
            return m;
        }
    }
}

// Stand-in for HelixToolkit.Wpf (not served by the package registry): MeshBuilder, the one type the plug-in uses.
// It builds a real sphere mesh (latitude/longitude triangles); nothing else of the toolkit is rebuilt.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Collects sphere positions, unit normals and two triangles per grid cell, then copies them
    /// into a mesh; unlike the toolkit's default builder, this stub records no texture coordinates.
    /// </summary>
    public class MeshBuilder
    {
        private readonly Point3DCollection positions = new Point3DCollection();
        private readonly Vector3DCollection normals = new Vector3DCollection();
        private readonly Int32Collection triangleIndices = new Int32Collection();

        public void AddSphere(Point3D center, double radius, int thetaDiv, int phiDiv)
        {
            int index0 = positions.Count;
            for (int pi = 0; pi <= phiDiv; pi++)
            {
                double phi = Math.PI * pi / phiDiv;
                for (int ti = 0; ti <= thetaDiv; ti++)
                {
                    double theta = 2 * Math.PI * ti / thetaDiv;
                    var normal = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    positions.Add(center + normal * radius);
                    normals.Add(normal);
                }
            }
            int rowLength = thetaDiv + 1;
            for (int pi = 0; pi < phiDiv; pi++)
            {
                for (int ti = 0; ti < thetaDiv; ti++)
                {
                    int a = index0 + pi * rowLength + ti, b = a + rowLength;
                    triangleIndices.Add(a); triangleIndices.Add(b); triangleIndices.Add(a + 1);
                    triangleIndices.Add(a + 1); triangleIndices.Add(b); triangleIndices.Add(b + 1);
                }
            }
        }

        public MeshGeometry3D ToMesh()
        {
            return new MeshGeometry3D { Positions = positions.Clone(), Normals = normals.Clone(), TriangleIndices = triangleIndices.Clone() };
        }
    }
}

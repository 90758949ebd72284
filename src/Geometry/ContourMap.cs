/*
 * Renders shapes into a supersampled raster using an orthographic projection set by azimuth and
 * elevation, then averages that raster down into Pixels. Create fits the projected bounds into the
 * image, groups visible shapes by label, and turns each shape into a ContourSegment that holds its
 * rings in raster coordinates and a depth plane. ScanFill walks those rings row by row and hands
 * each covered cell to a callback. Normal mode keeps one owner per cell through a depth buffer,
 * draws outlines and keeps DepthMap for IsVisible. Isolate mode blends each label translucently,
 * using that label's own depth buffer. ToScreen, IsVisible and GetBasisVectors reuse the Zoom,
 * offsets and angles that Create stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Charting;

namespace Geometry
{
    /// <summary>
    /// Raster ortográfico das faces visíveis, projetadas por azimute e elevação e
    /// coloridas pela cor de cada forma, para o usuário indicar um elemento
    /// "tocando" a imagem. A profundidade guardada por célula é a mesma que
    /// descarta, na indicação, o que está encoberto.
    /// </summary>
    internal sealed class ContourMap
    {
        /// <summary>
        /// Width and Height are the output size in pixels; the working raster is Width*Scale by
        /// Height*Scale cells, and Scale is at least 1.
        /// </summary>
        public int Width, Height, Scale;
        /// <summary>
        /// Width*Height opaque colours, written only by Downsample.
        /// </summary>
        public int[] Pixels;
        /// <summary>
        /// One entry per supersampled raster cell, not per output pixel; -1 where no label covers
        /// the cell.
        /// </summary>
        public int[] LabelIndices;
        /// <summary>
        /// OffsetX, OffsetY and Zoom map projected coordinates to output pixels; multiply the
        /// result by Scale to get raster cells.
        /// </summary>
        public double OffsetX, OffsetY, Zoom, Azimuth, Elevation;
        /// <summary>
        /// Labels in first-seen order among non-hidden shapes; a label's position here is the index
        /// used by LabelIndices and LabelCounts.
        /// </summary>
        public List<string> Labels = new List<string>();
        /// <summary>
        /// Raster cells counted per label; in isolate mode a cell covered by several labels is
        /// counted once for each of them.
        /// </summary>
        public int[] LabelCounts = new int[0];
        /// <summary>
        /// Stays true only when Create receives null or no shapes.
        /// </summary>
        public bool IsBlank = true;

        /// <summary>
        /// Profundidade mais próxima (já com o viés de cada face) por célula do
        /// raster; float.MaxValue onde nenhuma face foi desenhada.
        /// </summary>
        public float[] DepthMap;

        public struct PlanePoint
        {
            public double X;
            public double Y;
            public PlanePoint(double x, double y) { X = x; Y = y; }
        }

		/// <summary>
		/// One non-hidden shape with at least three points: its outline and extra paths in raster
		/// coordinates, plus a depth plane depth = PlaneA + PlaneB*x + PlaneC*y fitted from the
		/// outline.
		/// </summary>
		private sealed class ContourSegment
		{
			/// <summary>
			/// XPaths and YPaths are parallel, one array pair per ring, already multiplied by
			/// Scale; index 0 is the outline and the rest come from Paths.
			/// </summary>
			public List<double[]> XPaths = new List<double[]>();
			public List<double[]> YPaths = new List<double[]>();
			public double PlaneA;
			public double PlaneB;
			public double PlaneC;

			/// <summary>
			/// False when the outline has no area or is seen edge-on; Create drops such segments
			/// before they reach the contours list.
			/// </summary>
			public bool IsValid;

			public int LabelIndex;

			/// <summary>
			/// World-space unit normal, used for shading and, through the 0.94 dot threshold, to
			/// decide whether two faces meet at a crease.
			/// </summary>
			public Vector3 Normal;

			public int Color;

			/// <summary>
			/// The shape's Ordinal for dirty shapes, -1 otherwise.
			/// </summary>
			public int GroupId = -1;

			/// <summary>
			/// A GroupId of -1 never matches, so only dirty shapes with the same Ordinal share a
			/// group, and creases between them are not outlined.
			/// </summary>
			public bool SharesGroup(ContourSegment outra)
			{
				return GroupId >= 0 && GroupId == outra.GroupId;
			}

			/// <summary>
			/// Subtracted from the plane depth so that faces of smaller labels win near-ties in the
			/// depth buffer; 0 for dirty shapes.
			/// </summary>
			public double DepthBias;

			/// <summary>
			/// MinX through MaxY bound every ring in raster cells and limit the rows and grids that
			/// are scanned.
			/// </summary>
			public double MinX;

			public double MaxX;

			public double MinY;

			public double MaxY;
		}

		/// <summary>
		/// Rotates about Z by the azimuth, then tilts by the elevation; the depth buffer keeps the
		/// smaller depth, so smaller means nearer. Example: azimuth 0, elevation 0 and point
		/// (1,2,3) give x=1, y=3, depth=2.
		/// </summary>
		public static void ProjectPoint(Vector3 ponto, double azimute, double elevacao, out double x, out double y, out double profundidade)
		{
			x = ponto.X * Math.Cos(azimute) + ponto.Y * Math.Sin(azimute);
			double frente = -ponto.X * Math.Sin(azimute) + ponto.Y * Math.Cos(azimute);
			y = ponto.Z * Math.Cos(elevacao) + frente * Math.Sin(elevacao);
			profundidade = frente * Math.Cos(elevacao) - ponto.Z * Math.Sin(elevacao);
		}

		/// <summary>
		/// Returns output-pixel coordinates, not raster cells; y is subtracted because screen rows
		/// grow downward.
		/// </summary>
		public PlanePoint ToScreen(Vector3 ponto)
		{
			ProjectPoint(ponto, Azimuth, Elevation, out double x, out double y, out _);
			return new PlanePoint(OffsetX + x * Zoom, OffsetY - y * Zoom);
		}

		/// <summary>
		/// These are the rows of the rotation in ProjectPoint, so dotting a point with direita,
		/// cima and frente gives the same x, y and depth.
		/// </summary>
		public void GetBasisVectors(out Vector3 direita, out Vector3 cima, out Vector3 frente)
		{
			direita = new Vector3(Math.Cos(Azimuth), Math.Sin(Azimuth), 0.0);
			cima = new Vector3(-Math.Sin(Azimuth) * Math.Sin(Elevation), Math.Cos(Azimuth) * Math.Sin(Elevation), Math.Cos(Elevation));
			frente = new Vector3(-Math.Sin(Azimuth) * Math.Cos(Elevation), Math.Cos(Azimuth) * Math.Cos(Elevation), -Math.Sin(Elevation));
		}

		/// <summary>Verdadeiro se o ponto não está encoberto por uma face mais próxima na vista atual (com folga).</summary>
		public bool IsVisible(Vector3 ponto, double folga = 3.0)
		{
			// Before Create runs, and in isolate mode, DepthMap is null, so every point counts as
			// visible.
			if (DepthMap == null) return true;
			ProjectPoint(ponto, Azimuth, Elevation, out _, out _, out double z);
			PlanePoint tela = ToScreen(ponto);
			// Output coordinates times Scale give the supersampled cell that DepthMap is indexed
			// by.
			int col = (int)(tela.X * Scale);
			int lin = (int)(tela.Y * Scale);
			if (col < 0 || lin < 0 || col >= Width * Scale || lin >= Height * Scale) return true;
			float alt = DepthMap[lin * (Width * Scale) + col];
			if (alt == float.MaxValue) return true;
			// Compares the point's unbiased depth with the stored biased depth, plus the slack.
			// Example: stored 10 and folga 3 give visible for z=12.5 and hidden for z=13.5.
			return z <= alt + folga;
		}

		/// <summary>
		/// Maps each label to its cell count in LabelCounts, not to its position; lookups ignore
		/// case, as the label list did when it was built.
		/// </summary>
		public Dictionary<string, int> LabelIndexMap()
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Labels.Count; i++) d[Labels[i]] = LabelCounts[i];
            return d;
        }

		private static int ToByte(double valor)
		{
			// Rounds and clamps to a channel value, e.g. 300.4 gives 255 and -3 gives 0.
			return (int)Math.Max(0.0, Math.Min(255.0, Math.Round(valor)));
		}

		private static int Rgb(int r, int g, int b)
		{
			// Packs 0xRRGGBB with no alpha; Downsample adds the alpha byte.
			return (r << 16) | (g << 8) | b;
		}

		/// <summary>
		/// Per-channel linear mix: peso 0 keeps cor and peso 1 gives the target. Example: a channel
		/// of 200 mixed toward 0 at 0.25 gives 150.
		/// </summary>
		private static int Blend(int cor, int r, int g, int b, double peso)
		{
			return Rgb(ToByte(((cor >> 16) & 0xFF) * (1.0 - peso) + r * peso), ToByte(((cor >> 8) & 0xFF) * (1.0 - peso) + g * peso), ToByte((cor & 0xFF) * (1.0 - peso) + b * peso));
		}

		private static int Blend(int cor, int outra, double peso)
		{
			return Blend(cor, (outra >> 16) & 0xFF, (outra >> 8) & 0xFF, outra & 0xFF, peso);
		}

		/// <summary>
		/// Newell's method: it sums over every edge, including the closing edge, so it tolerates
		/// concave and slightly non-planar rings, and the sign follows the winding.
		/// </summary>
		private static Vector3 FaceNormal(List<Vector3> pontos)
		{
			double nx = 0.0;
			double ny = 0.0;
			double nz = 0.0;
			for (int i = 0; i < pontos.Count; i++)
			{
				Vector3 atual = pontos[i];
				Vector3 proximo = pontos[(i + 1) % pontos.Count];
				nx += (atual.Y - proximo.Y) * (atual.Z + proximo.Z);
				ny += (atual.Z - proximo.Z) * (atual.X + proximo.X);
				nz += (atual.X - proximo.X) * (atual.Y + proximo.Y);
			}
			return new Vector3(nx, ny, nz).Normalized;
		}

		public static ContourMap Create(List<Shape> shapes, int width, int height, double azimuth, double elevation, bool isolate = false, string highlight = null, ICollection<string> flagged = null, int supersample = 2)
		{
			// Sizes and the supersample factor are clamped to at least 1, so the arrays below are
			// never empty.
			ContourMap map = new ContourMap
			{
				Width = Math.Max(1, width),
				Height = Math.Max(1, height),
				Scale = Math.Max(1, supersample),
				Azimuth = azimuth,
				Elevation = elevation
			};
			int scale = map.Scale;
			int rasterWidth = map.Width * scale;
			int rasterHeight = map.Height * scale;
			int cellCount = rasterWidth * rasterHeight;
			map.Pixels = new int[map.Width * map.Height];
			map.LabelIndices = new int[cellCount];
			for (int i = 0; i < cellCount; i++)
			{
				map.LabelIndices[i] = -1;
			}
			int[] pixels = new int[cellCount];
			// Vertical gradient: t runs from 0 on the top row to 1 on the bottom row, taking the
			// colour from 250,251,253 down to 228,232,238.
			for (int row = 0; row < rasterHeight; row++)
			{
				double t = row / (double)Math.Max(1, rasterHeight - 1);
				int background = Rgb(ToByte(250.0 + -22.0 * t), ToByte(251.0 + -19.0 * t), ToByte(253.0 + -15.0 * t));
				for (int col = 0; col < rasterWidth; col++)
				{
					pixels[row * rasterWidth + col] = background;
				}
			}
			// Even with no shapes the gradient is downsampled into Pixels; Zoom and the offsets
			// stay 0.
			if (shapes == null || shapes.Count == 0)
			{
				Downsample(map, pixels);
				return map;
			}
			map.IsBlank = false;
			// The bounds include hidden shapes, so hiding a shape does not change the framing;
			// every shape's Points is read here.
			double minX = double.MaxValue;
			double maxX = double.MinValue;
			double minY = double.MaxValue;
			double maxY = double.MinValue;
			foreach (Shape shape in shapes)
			{
				foreach (Vector3 point in shape.Points)
				{
					ProjectPoint(point, azimuth, elevation, out var projX, out var projY, out _);
					minX = Math.Min(minX, projX);
					maxX = Math.Max(maxX, projX);
					minY = Math.Min(minY, projY);
					maxY = Math.Max(maxY, projY);
				}
			}
			double margin = 28.0;
			// Fits both spans inside a 28-pixel margin, with 18 more pixels reserved at the
			// bottom; each span is floored at 1. Example: 400x300 with spans 100 and 50 gives
			// min(3.44, 4.52) = 3.44.
			map.Zoom = Math.Min((map.Width - 2.0 * margin) / Math.Max(1.0, maxX - minX), (map.Height - 2.0 * margin - 18.0) / Math.Max(1.0, maxY - minY));
			// The fit goes negative when the image is smaller than the margins, and a small
			// positive zoom is used instead.
			if (map.Zoom <= 0.0 || double.IsNaN(map.Zoom)) map.Zoom = 0.001;
			map.OffsetX = map.Width / 2.0 - (minX + maxX) / 2.0 * map.Zoom;
			// OffsetY adds the centre term because projected y is flipped on screen.
			map.OffsetY = (map.Height - 18) / 2.0 + (minY + maxY) / 2.0 * map.Zoom;
			// Case-insensitive keys merge captions that differ only in case; shapes without
			// Caption or Title share one fallback label.
			Dictionary<string, int> labelIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			List<double> extents = new List<double>();
			List<Vector3> mins = new List<Vector3>();
			List<Vector3> maxs = new List<Vector3>();
			foreach (Shape shape in shapes)
			{
				if (!shape.IsHidden)
				{
					string label = shape.Caption ?? shape.Title ?? Resources.Strings.Ke();
					if (!labelIndex.TryGetValue(label, out var index))
					{
						index = map.Labels.Count;
						labelIndex[label] = index;
						map.Labels.Add(label);
						// World-space bounding box per label, used only to size the depth bias.
						mins.Add(new Vector3(double.MaxValue, double.MaxValue, double.MaxValue));
						maxs.Add(new Vector3(double.MinValue, double.MinValue, double.MinValue));
					}
					foreach (Vector3 point in shape.Points)
					{
						mins[index] = new Vector3(Math.Min(mins[index].X, point.X), Math.Min(mins[index].Y, point.Y), Math.Min(mins[index].Z, point.Z));
						maxs[index] = new Vector3(Math.Max(maxs[index].X, point.X), Math.Max(maxs[index].Y, point.Y), Math.Max(maxs[index].Z, point.Z));
					}
				}
			}
			map.LabelCounts = new int[map.Labels.Count];
			for (int i = 0; i < map.Labels.Count; i++)
			{
				Vector3 size = maxs[i] - mins[i];
				// A label's extent is the longest side of its bounding box.
				extents.Add(Math.Max(size.X, Math.Max(size.Y, size.Z)));
			}
			double maxExtent = ((extents.Count > 0) ? Enumerable.Max(extents) : 1.0);
			// Fixed light; the absolute dot product keeps shade between 0.42 and 1.0 whatever the
			// winding.
			Vector3 light = new Vector3(-0.45, -0.6, 0.75).Normalized;
			List<ContourSegment> contours = new List<ContourSegment>();
			foreach (Shape shape in shapes)
			{
				// Hidden shapes never get a label, so the skip must match the labelling loop above
				// or the dictionary lookup below would fail.
				if (shape.IsHidden || shape.Points == null || shape.Points.Count < 3) continue;
				ContourSegment segment = new ContourSegment
				{
					LabelIndex = labelIndex[shape.Caption ?? shape.Title ?? Resources.Strings.Ke()],
					GroupId = (shape.IsDirty ? shape.Ordinal : -1)
				};
				segment.Normal = FaceNormal(shape.Points);
				double shade = 0.42 + 0.58 * Math.Abs(segment.Normal.Dot(light));
				bool isFlagged = flagged != null && shape.Caption != null && flagged.Contains(shape.Caption);
				// Shapes whose Caption is in flagged get a fixed red tone in place of their own
				// colour, still shaded.
				segment.Color = (isFlagged ? Rgb(ToByte(235.0 * shade), ToByte(60.0 * shade), ToByte(50.0 * shade)) : Rgb(ToByte(shape.ColorR * shade), ToByte(shape.ColorG * shade), ToByte(shape.ColorB * shade)));
				// Example: a label extent of 10 with a maximum of 40 gives a bias of 0.8*(1-0.25)
				// = 0.6; the largest label gets 0.
				segment.DepthBias = (shape.IsDirty ? 0.0 : (0.8 * (1.0 - Math.Min(1.0, extents[segment.LabelIndex] / Math.Max(1E-06, maxExtent)))));
				List<List<Vector3>> rings = new List<List<Vector3>>();
				rings.Add(shape.Points);
				if (shape.Paths != null)
				{
					// Extra rings are filled with the even-odd rule in ScanFill, so a ring inside
					// the outline cuts a hole.
					rings.AddRange(shape.Paths.Where(path => path != null && path.Count >= 3));
				}
				segment.MinY = (segment.MinX = double.MaxValue);
				segment.MaxY = (segment.MaxX = double.MinValue);
				double normalX = 0.0;
				double normalY = 0.0;
				double normalZ = 0.0;
				double sumX = 0.0;
				double sumY = 0.0;
				double sumZ = 0.0;
				int count = 0;
				for (int r = 0; r < rings.Count; r++)
				{
					List<Vector3> ring = rings[r];
					double[] xs = new double[ring.Count];
					double[] ys = new double[ring.Count];
					double[] zs = new double[ring.Count];
					for (int k = 0; k < ring.Count; k++)
					{
						ProjectPoint(ring[k], azimuth, elevation, out var px, out var py, out var pz);
						// Raster cell coordinates: the output pixel position times scale.
						xs[k] = (map.OffsetX + px * map.Zoom) * scale;
						ys[k] = (map.OffsetY - py * map.Zoom) * scale;
						zs[k] = pz;
						segment.MinX = Math.Min(segment.MinX, xs[k]);
						segment.MaxX = Math.Max(segment.MaxX, xs[k]);
						segment.MinY = Math.Min(segment.MinY, ys[k]);
						segment.MaxY = Math.Max(segment.MaxY, ys[k]);
					}
					// Only the outline feeds the plane fit, using Newell's sums over screen x, y
					// and depth together with its centroid.
					if (r == 0)
					{
						for (int k = 0; k < ring.Count; k++)
						{
							int next = (k + 1) % ring.Count;
							normalX += (ys[k] - ys[next]) * (zs[k] + zs[next]);
							normalY += (zs[k] - zs[next]) * (xs[k] + xs[next]);
							normalZ += (xs[k] - xs[next]) * (ys[k] + ys[next]);
							sumX += xs[k];
							sumY += ys[k];
							sumZ += zs[k];
							count++;
						}
					}
					segment.XPaths.Add(xs);
					segment.YPaths.Add(ys);
				}
				double length = Math.Sqrt(normalX * normalX + normalY * normalY + normalZ * normalZ);
				// A near-zero normalZ means the face is seen edge-on and depth cannot be written
				// as a function of x and y.
				if (length < 1E-12 || Math.Abs(normalZ) < 1E-07 * length)
				{
					segment.IsValid = false;
					continue;
				}
				segment.IsValid = true;
				double centerX = sumX / count;
				double centerY = sumY / count;
				double centerZ = sumZ / count;
				// Solving n·(p - centre) = 0 for depth gives depth = A + B*x + C*y; for example,
				// normal (0,0,1) gives B = C = 0 and a depth equal to the centroid's.
				segment.PlaneB = (0.0 - normalX) / normalZ;
				segment.PlaneC = (0.0 - normalY) / normalZ;
				segment.PlaneA = centerZ - segment.PlaneB * centerX - segment.PlaneC * centerY;
				contours.Add(segment);
			}
			// -1 when there is no highlight or it names no visible label.
			int highlightLabel = ((highlight != null && labelIndex.TryGetValue(highlight, out var found)) ? found : (-1));
			if (!isolate)
			{
				float[] depths = new float[cellCount];
				int[] owners = new int[cellCount];
				for (int i = 0; i < cellCount; i++)
				{
					depths[i] = float.MaxValue;
					owners[i] = -1;
				}
				for (int index = 0; index < contours.Count; index++)
				{
					ContourSegment segment = contours[index];
					ScanFill(segment, rasterWidth, rasterHeight, (x, y, cell) =>
					{
						// Depth is sampled at the cell centre; the strict comparison leaves exact
						// ties to the earlier contour.
						float depth = (float)(segment.PlaneA + segment.PlaneB * (x + 0.5) + segment.PlaneC * (y + 0.5) - segment.DepthBias);
						if (depth < depths[cell])
						{
							depths[cell] = depth;
							owners[cell] = index;
						}
					});
				}
				// Keeps the biased depths; IsVisible compares against these.
				map.DepthMap = depths;
				for (int i = 0; i < cellCount; i++)
				{
					if (owners[i] >= 0)
					{
						ContourSegment owner = contours[owners[i]];
						// Cells of the highlighted label are mixed 55% toward a fixed colour.
						pixels[i] = ((owner.LabelIndex == highlightLabel) ? Blend(owner.Color, 16747520, 0.55) : owner.Color);
						map.LabelIndices[i] = owner.LabelIndex;
						map.LabelCounts[owner.LabelIndex]++;
					}
				}
				// Outlines are drawn after the fill so they darken the final colours.
				OutlineEdges(contours, owners, depths, rasterWidth, rasterHeight, pixels, scale);
				// Shows hidden parts of the highlighted label as diagonal stripes over the faces
				// that cover them.
				if (highlightLabel >= 0)
				{
					for (int index = 0; index < contours.Count; index++)
					{
						ContourSegment segment = contours[index];
						if (segment.LabelIndex == highlightLabel)
						{
							ScanFill(segment, rasterWidth, rasterHeight, (x, y, cell) =>
							{
								// The 0.5 slack avoids striping a face's own cells; with scale 2,
								// cells where x+y is 0..5 are tinted, 6..11 are skipped, and so
								// on.
								if ((float)(segment.PlaneA + segment.PlaneB * (x + 0.5) + segment.PlaneC * (y + 0.5) - segment.DepthBias) > depths[cell] + 0.5f && owners[cell] >= 0 && contours[owners[cell]].LabelIndex != highlightLabel && (x + y) / (3 * scale) % 2 == 0)
								{
									pixels[cell] = Blend(pixels[cell], 16747520, 0.45);
								}
							});
						}
					}
				}
			}
			else
			{
				// Smallest depth drawn so far across all labels, which decides LabelIndices; each
				// label is drawn with no occlusion by the others.
				float[] nearest = new float[cellCount];
				for (int i = 0; i < cellCount; i++)
				{
					nearest[i] = float.MaxValue;
				}
				List<List<int>> byLabel = Enumerable.Range(0, map.Labels.Count).Select(_ => new List<int>()).ToList();
				for (int i = 0; i < contours.Count; i++)
				{
					byLabel[contours[i].LabelIndex].Add(i);
				}
				for (int label = 0; label < map.Labels.Count; label++)
				{
					List<int> members = byLabel[label];
					if (members.Count == 0) continue;
					// Each label gets a local grid over its faces' bounds, padded by one cell and
					// clamped to the raster.
					int gridMinX = Math.Max(0, (int)Math.Floor(members.Min(m => contours[m].MinX)) - 1);
					int gridMaxX = Math.Min(rasterWidth - 1, (int)Math.Ceiling(members.Max(m => contours[m].MaxX)) + 1);
					int gridMinY = Math.Max(0, (int)Math.Floor(members.Min(m => contours[m].MinY)) - 1);
					int gridMaxY = Math.Min(rasterHeight - 1, (int)Math.Ceiling(members.Max(m => contours[m].MaxY)) + 1);
					if (gridMaxX < gridMinX || gridMaxY < gridMinY) continue;
					int stride = gridMaxX - gridMinX + 1;
					int rows = gridMaxY - gridMinY + 1;
					float[] distances = new float[stride * rows];
					int[] cellOwners = new int[stride * rows];
					for (int i = 0; i < distances.Length; i++)
					{
						distances[i] = float.MaxValue;
						cellOwners[i] = -1;
					}
					foreach (int segmentIndex in members)
					{
						ContourSegment segment = contours[segmentIndex];
						ScanFill(segment, rasterWidth, rasterHeight, (x, y, cell) =>
						{
							if (x < gridMinX || x > gridMaxX || y < gridMinY || y > gridMaxY) return;
							int local = (y - gridMinY) * stride + (x - gridMinX);
							// No DepthBias here, since only faces of one label are compared.
							float depth = (float)(segment.PlaneA + segment.PlaneB * (x + 0.5) + segment.PlaneC * (y + 0.5));
							if (depth < distances[local])
							{
								distances[local] = depth;
								cellOwners[local] = segmentIndex;
							}
						});
					}
					double alpha = ((label == highlightLabel) ? 0.55 : 0.16);
					for (int row = 0; row < rows; row++)
					{
						for (int col = 0; col < stride; col++)
						{
							int here = row * stride + col;
							int owner = cellOwners[here];
							if (owner >= 0)
							{
								int target = (gridMinY + row) * rasterWidth + gridMinX + col;
								ContourSegment face = contours[owner];
								bool isEdge = false;
								// Four-neighbour test; cells outside the grid or uncovered count
								// as empty and make an edge.
								for (int side = 0; side < 4 && !isEdge; side++)
								{
									int nx = col + ((side == 0) ? 1 : ((side == 1) ? (-1) : 0));
									int ny = row + ((side == 2) ? 1 : ((side == 3) ? (-1) : 0));
									int neighbour = ((nx < 0 || ny < 0 || nx >= stride || ny >= rows) ? (-1) : cellOwners[ny * stride + nx]);
									// An edge is a change of owner toward empty cells, a crease
									// sharper than the 0.94 dot outside a shared group, or a depth
									// jump over 20.
									if (neighbour != owner && (neighbour < 0 || (!face.SharesGroup(contours[neighbour]) && contours[neighbour].Normal.Dot(face.Normal) < 0.94) || Math.Abs(distances[ny * stride + nx] - distances[here]) > 20f))
									{
										isEdge = true;
									}
								}
								int fill = ((label == highlightLabel) ? 16747520 : face.Color);
								pixels[target] = Blend(pixels[target], fill, alpha);
								if (isEdge)
								{
									// Edges are drawn over the fill at 0.85, using the highlight
									// colour or the face colour darkened toward a fixed colour.
									pixels[target] = Blend(pixels[target], (label == highlightLabel) ? 16747520 : Blend(face.Color, 2107440, 0.55), 0.85);
								}
								map.LabelCounts[label]++;
								// The nearest label across all labels wins LabelIndices for the
								// hit test.
								if (distances[here] < nearest[target])
								{
									nearest[target] = distances[here];
									map.LabelIndices[target] = label;
								}
							}
						}
					}
				}
			}
			Downsample(map, pixels);
			return map;
		}

		/// <summary>
		/// Scanline fill sampled at row centres; the half-open test on y counts a vertex only once,
		/// and crossings are paired after sorting.
		/// </summary>
		private static void ScanFill(ContourSegment segment, int rasterWidth, int rasterHeight, Action<int, int, int> visit)
		{
			int firstRow = Math.Max(0, (int)Math.Floor(segment.MinY));
			int lastRow = Math.Min(rasterHeight - 1, (int)Math.Ceiling(segment.MaxY));
			List<double> crossings = new List<double>(16);
			for (int i = firstRow; i <= lastRow; i++)
			{
				double rowCentre = i + 0.5;
				crossings.Clear();
				for (int j = 0; j < segment.XPaths.Count; j++)
				{
					double[] xs = segment.XPaths[j];
					double[] ys = segment.YPaths[j];
					int pointCount = xs.Length;
					for (int k = 0; k < pointCount; k++)
					{
						int next = (k + 1) % pointCount;
						double y0 = ys[k];
						double y1 = ys[next];
						if ((y0 <= rowCentre && rowCentre < y1) || (y1 <= rowCentre && rowCentre < y0))
						{
							crossings.Add(xs[k] + (rowCentre - y0) * (xs[next] - xs[k]) / (y1 - y0));
						}
					}
				}
				// Fewer than two crossings cannot form a span.
				if (crossings.Count < 2) continue;
				crossings.Sort();
				for (int l = 0; l + 1 < crossings.Count; l += 2)
				{
					int firstCell = Math.Max(0, (int)Math.Ceiling(crossings[l] - 0.5));
					// Covers cells whose centres lie between a pair of crossings. Example:
					// crossings 2.3 and 5.5 cover cells 2 to 4, because the centre of cell 5 sits
					// exactly on 5.5.
					int lastCell = Math.Min(rasterWidth - 1, (int)Math.Ceiling(crossings[l + 1] - 0.5) - 1);
					for (int m = firstCell; m <= lastCell; m++)
					{
						visit(m, i, i * rasterWidth + m);
					}
				}
			}
		}

		/// <summary>
		/// Checks each cell against its right and lower neighbours. Mark 2 is a silhouette against
		/// empty cells; mark 1 is a label change, crease or depth jump, set on the farther cell.
		/// </summary>
		private static void OutlineEdges(List<ContourSegment> contours, int[] owners, float[] depths, int rasterWidth, int rasterHeight, int[] pixels, int scale)
		{
			byte[] marks = new byte[owners.Length];
			for (int i = 0; i < rasterHeight; i++)
			{
				for (int j = 0; j < rasterWidth; j++)
				{
					int cell = i * rasterWidth + j;
					int owner = owners[cell];
					for (int k = 0; k < 2; k++)
					{
						int nx = j + ((k == 0) ? 1 : 0);
						int ny = i + ((k == 1) ? 1 : 0);
						if (nx >= rasterWidth || ny >= rasterHeight) continue;
						int neighbour = ny * rasterWidth + nx;
						int neighbourOwner = owners[neighbour];
						if (owner == neighbourOwner) continue;
						if (owner < 0 || neighbourOwner < 0)
						{
							if (owner >= 0)
							{
								marks[cell] = 2;
							}
							if (neighbourOwner >= 0)
							{
								marks[neighbour] = 2;
							}
						}
						else if (contours[owner].LabelIndex != contours[neighbourOwner].LabelIndex || (!contours[owner].SharesGroup(contours[neighbourOwner]) && contours[owner].Normal.Dot(contours[neighbourOwner].Normal) < 0.94) || Math.Abs(depths[cell] - depths[neighbour]) > 20f)
						{
							if (depths[cell] <= depths[neighbour])
							{
								marks[neighbour] = 1;
							}
							else
							{
								marks[cell] = 1;
							}
							// When supersampling, both cells are marked so the line stays visible
							// after averaging.
							if (scale > 1)
							{
								marks[cell] = Math.Max(marks[cell], (byte)1);
								marks[neighbour] = Math.Max(marks[neighbour], (byte)1);
							}
						}
					}
				}
			}
			for (int l = 0; l < owners.Length; l++)
			{
				if (marks[l] > 0)
				{
					// Marked cells are darkened toward one fixed colour, a little more for
					// silhouettes.
					pixels[l] = Blend(pixels[l], 2633786, (marks[l] == 2) ? 0.45 : 0.42);
				}
			}
		}

		/// <summary>
		/// Box filter: each output pixel is the truncated mean of its scale-by-scale block, e.g.
		/// reds 255,255,0,0 give 127; alpha is set opaque.
		/// </summary>
		private static void Downsample(ContourMap map, int[] pixels)
		{
			int scale = map.Scale;
			int sourceWidth = map.Width * scale;
			for (int i = 0; i < map.Height; i++)
			{
				for (int j = 0; j < map.Width; j++)
				{
					int red = 0;
					int green = 0;
					int blue = 0;
					for (int k = 0; k < scale; k++)
					{
						for (int l = 0; l < scale; l++)
						{
							int pixel = pixels[(i * scale + k) * sourceWidth + j * scale + l];
							red += (pixel >> 16) & 0xFF;
							green += (pixel >> 8) & 0xFF;
							blue += pixel & 0xFF;
						}
					}
					int count = scale * scale;
					map.Pixels[i * map.Width + j] = (int)(0xFF000000u | (uint)((red / count << 16) | (green / count << 8) | (blue / count)));
				}
			}
		}
	}
}

/*
 * Builds a WPF 3D keyboard of 88 keys, for note numbers 21 to 108, as one Model3DGroup, and
 * animates single keys as they are pressed or released. When WPF asks the element to update its
 * model, CreatePianoModel works out each key's place from its note number, using an octave and a
 * slot within the octave. It then adds a strip, a back panel and two side blocks, and records each
 * key's starting material. PressKey and ReleaseKey look up the stored key list at note number
 * minus 21, tilt the key with an animated rotation and swap its material. Key calls made before
 * the first build do nothing, because the key list is still empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
namespace Glissando {
public class PianoModel3D : UIElement3D {
	/// <summary>
	/// Setting this through Model runs ModelPropertyChanged, which copies the new model into
	/// Visual3DModel so that it is what gets drawn.
	/// </summary>
	static readonly DependencyProperty ModelProperty =
		DependencyProperty.Register("Model", typeof (Model3D), typeof (PianoModel3D),
		                            new PropertyMetadata(ModelPropertyChanged));

	/// <summary>
	/// When true, PressKey colours a pressed key by its channel; the default false leaves key
	/// colours unchanged.
	/// </summary>
	public static readonly DependencyProperty ColoredKeysProperty =
		DependencyProperty.Register("ColoredKeys", typeof(bool), typeof(PianoModel3D),
		                            new PropertyMetadata(false));

	/// <summary>
	/// Key models in note order, so the index is the note number minus 21.
	/// </summary>
	List<GeometryModel3D> keys = new List<GeometryModel3D>();
	Dictionary<GeometryModel3D, int> keyToNote = new Dictionary<GeometryModel3D, int>();
	
	/// <summary>
	/// Same index as keys, so that ReleaseKey can restore a key after a coloured press.
	/// </summary>
	List<Material> originalKeyMaterial = new List<Material>();
	Material keyDownMaterial1;
	Material keyDownMaterial2;

	/// <summary>
	/// Model units: y runs from 0 at the back to negative values at the front, and z is height.
	/// Each white key takes whiteKeyWidth + keyDistance = 24 along x.
	/// </summary>
	double keyDistance = 2;
	double rotationPosition = 100;
	double whiteKeyWidth = 22, whiteKeyLength = 150, whiteKeyHeight = 21;
	double blackKeyWidth = 11.5, blackKeyWidthTop = 9.5, blackKeylength = 100, blackKeyHeight = 11;
	double blackFront = 8;
	double redStripWidth = 2;
	double redStripHeight = 1;
  
  static void ModelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
    PianoModel3D model = (PianoModel3D)d;
	model.Visual3DModel = model.Model;
	}
	
	public Model3D Model
	{
		get { return (Model3D)GetValue(ModelProperty); }
		set { SetValue(ModelProperty, value); }
	}
	
	/// <summary>
	/// Rebuilds the whole keyboard; assigning Model passes it on to Visual3DModel.
	/// </summary>
	protected override void OnUpdateModel() {
		Model = CreatePianoModel();
	}
	
	public bool ColoredKeys
	{
		get { return (bool)GetValue(ColoredKeysProperty); }
		set { SetValue(ColoredKeysProperty, value); }
	}
	
	public Point3D GetKeyPosition(int keyNumber) {
		// Key centre along x, halfway along a white key (y = -75), at z = 0; the note number is
		// not range-checked here.
		return new Point3D(FindKeyPos(keyNumber), -whiteKeyLength / 2, 0);
	}

	public void ReleaseAllKeys() {
		for(int i = 21; i <= 108; i++) {
			ReleaseKey(i);
		}
	}

	public void ReleaseKey(int keyNumber) {
		int i = keyNumber - 21;
		// This also covers calls made before the model is built, when keys is empty.
		if (i < 0 || i >= keys.Count) return;
		var key = keys[i];
		key.Material = key.BackMaterial = originalKeyMaterial[i];
		
		// Only keys carrying the RotateTransform3D that PressKey installs are animated. The new
		// animation replaces the press animation and runs from the current angle back to 0 over 80
		// ms.
		var transform = key.Transform as RotateTransform3D;
		if (transform != null) {
			var rotation = transform.Rotation as AxisAngleRotation3D;
			double duration = 80;
			var animation = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(duration)));
			animation.AccelerationRatio = 0.3;
			animation.DecelerationRatio = 0.5;
			rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, animation);
		}
	}

	public void PressKey(int channel, int keyNumber, int force) {
		int i = keyNumber - 21;
		if (i < 0 || i >= keys.Count) return;
		var key = keys[i];
		// A fresh rotation about the x axis, pivoting on the line y = rotationPosition, replaces
		// any earlier transform. A repeated press therefore restarts from 0 degrees.
		var rotation = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 0);
		key.Transform = new RotateTransform3D(rotation, new Point3D(0, rotationPosition, 0));
		if(ColoredKeys) {
			// Odd channels get keyDownMaterial1 (red) and all others keyDownMaterial2 (green).
			key.Material = key.BackMaterial = (channel % 2 == 1) ? keyDownMaterial1 : keyDownMaterial2;
		}
		
		// Harder presses tilt faster. Force 127 gives 20 * 1.03 = 20.6 ms, force 64 gives 20 *
		// 2.92 = 58.4 ms, and force 0 gives 96.8 ms.
		double duration = 20 * (1 + ((128 - force) * 0.03));
		var animation = new DoubleAnimation(3, new Duration(TimeSpan.FromMilliseconds(duration)));
		animation.AccelerationRatio = 0.3;
		animation.DecelerationRatio = 0.5;
		rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, animation);
	}

	Model3DGroup CreatePianoModel() {
		var pianoModel = new Model3DGroup();
		
		// Refilled in note order so that list index = note - 21 stays true.
		keys.Clear();
		for (int i = 21; i <= 108; i++) {
			var key = AddKey(i, pianoModel);
			keys.Add(key);
			keyToNote.Add(key, i);
		}
		var redStrip = CreateRedStrip();
		pianoModel.Children.Add(redStrip);
		var backCube = CreateBack();
		pianoModel.Children.Add(backCube);
		var leftSide = CreateSide(20, -20);
		pianoModel.Children.Add(leftSide);
		var rightSide = CreateSide(109, 20);
		pianoModel.Children.Add(rightSide);
		
		// Filled only after every key exists, so each entry lines up with the same index in keys.
		originalKeyMaterial.Clear();
		foreach(var key in keys) {
			originalKeyMaterial.Add(key.Material);
		}
		
		// These materials exist only after the first build; PressKey cannot reach them earlier
		// because keys is still empty then.
		keyDownMaterial1 = CreateMaterial(Colors.Red);
		keyDownMaterial2 = CreateMaterial(Colors.Green);
		return pianoModel;
	}

	GeometryModel3D CreateRedStrip() {
		// Runs from the centre of note 20 (-49) to the centre of note 109 (1196.5), one place
		// beyond each end, and lies on top of the white keys at the back.
		double x0 = FindKeyPos(20), x1 = FindKeyPos(109);
		double y0 = 0, y1 = redStripWidth;
		double z0 = whiteKeyHeight, z1 = whiteKeyHeight + redStripHeight;
		return CreateCube(x0, x1, y0, y1, z1, z0, Colors.Red);
	}
	
	GeometryModel3D CreateBack() {
		double x0 = FindKeyPos(20) - 20, x1 = FindKeyPos(109) + 20;
		double y0 = redStripWidth, y1 = redStripWidth + 20;
		double z0 = 0, z1 = z0 + 60;
		return CreateCube(x0, x1, y0, y1, z0, z1, Colors.Black);
	}
	
	GeometryModel3D CreateSide(int key, double width) {
		// The inner face sits at the centre of the given note, and the block extends by width,
		// which is negative for the left end. It reaches from the front of the white keys to the
		// back panel's rear.
		double x0 = FindKeyPos(key), x1 = x0 + width;
		double y0 = -whiteKeyLength, y1 = redStripWidth + 20;
		double z0 = 0, z1 = z0 + 40;
		return CreateCube(x0, x1, y0, y1, z0, z1, Colors.Black);
	}
	
	/// <summary>
	/// Each of the six faces is an 8 by 8 grid from AddMesh, and the winding of each face sets its
	/// normal. BackMaterial makes the faces draw from both sides.
	/// </summary>
	GeometryModel3D CreateCube(double x0, double x1, double y0, double y1, double z0, double z1, Color c) {
		var material = CreateMaterial(c);
		var mesh = new MeshGeometry3D();
		Point3D p0 = new Point3D(x0, y0, z0);
		Point3D p1 = new Point3D(x0, y1, z0);
		Point3D p2 = new Point3D(x1, y0, z0);
		Point3D p3 = new Point3D(x1, y1, z0);
		
		Point3D p4 = new Point3D(x0, y0, z1);
		Point3D p5 = new Point3D(x0, y1, z1);
		Point3D p6 = new Point3D(x1, y0, z1);
		Point3D p7 = new Point3D(x1, y1, z1);
		
		int n = 8, m = 8;
		AddMesh(mesh, p0, p1, p3, p2, n, m);
		AddMesh(mesh, p5, p7, p3, p1, n, m);
		AddMesh(mesh, p7, p6, p2, p3, n, m);
		AddMesh(mesh, p0, p2, p6, p4, n, m);
		AddMesh(mesh, p4, p5, p1, p0, n, m);
		AddMesh(mesh, p5, p4, p6, p7, n, m);
		
		var model = new GeometryModel3D(mesh, material);
		model.BackMaterial = material;
		return model;
	}
  
	int FindOctave(int i) {
		// Note 21 gives 1 - 2 = -1 and note 108 gives 9 - 2 = 7.
		return i / 12 - 2;
	}
	
	int FindNumber(int i) {
		// Values 0 to 6 are white keys in order, and 10 to 14 are black keys 0 to 4 offset by 10,
		// so one int carries both kind and index. For example, 21 % 12 = 9 gives white 5, and 22 %
		// 12 = 10 gives black 4.
		int[] key = new int[] { 0, 10, 1, 11, 2, 3, 12, 4, 13, 5, 14, 6 };
		return key[i % 12];
	}
	
	double FindKeyPos(int i) {
		int octave = FindOctave(i);
		int n = FindNumber(i);
		if (n < 10) {
			// For note 21: (-7 + 5) * 24 = -48, plus 11 gives -37.
			return GetWhiteKeyLeftPosition(octave, n) + (whiteKeyWidth / 2);
		} else {
			return GetBlackKeyLeftPosition(octave, n - 10) + (blackKeyWidth / 2);
		}
	}
	
	double GetWhiteKeyLeftPosition(int octave, int j) {
		return (octave * 7 + j) * (whiteKeyWidth + keyDistance);
	}
	
	double GetBlackKeyLeftPosition(int octave, int i) {
		// x counts white-key slots to the left; black keys 2 to 4 come after the gap in the
		// pattern, so they skip one extra slot.
		int x = octave * 7 + i;
		if (i > 1) x++;
		double l = x * (whiteKeyWidth + keyDistance);
		double[] oa = new double[] { 3 / 4.0, 1 / 4.0, 3 / 4.0, 2 / 4.0, 1 / 4.0 };
		// The key starts oa[i] of its own width before that white key's right edge, plus half the
		// gap. For octave 0, i 0 this is 0 + 22 - 8.25 + 1 = 14.75.
		double v = whiteKeyWidth - (blackKeyWidth * oa[i]);
		return l + v + (keyDistance / 2);
	}
	
	GeometryModel3D AddKey(int i, Model3DGroup group) {
		int octave = FindOctave(i);
		int n = FindNumber(i);
		
		if (n < 10) {
			return AddWhiteKey(n, octave, group);
		} else {
			return AddBlackKey(n - 10, octave, group);
		}
	}

	/// <summary>
	/// The top outline is a full-width front block from y -150 to -100 and a narrower back block
	/// from -100 to 0. The back block is notched where black keys overlap, and the whole outline is
	/// extruded down to z = 0.
	/// </summary>
	GeometryModel3D AddWhiteKey(int i, int octave, Model3DGroup group) {
		double x1 = GetWhiteKeyLeftPosition(octave, i);
		double x2 = x1 + whiteKeyWidth;
		double y1 = 0;
		double y2 = -blackKeylength;
		double y3 = -whiteKeyLength;
		double z = 0;
		double h = whiteKeyHeight;
		
		// Fractions of a black key's width that overlap this white key on the right (oa) and the
		// left (ob). They match the overlaps in GetBlackKeyLeftPosition, so the notches line up
		// with the black keys.
		double[] oa = new double[] { 3 / 4.0, 1 / 4.0, 0, 3 / 4.0, 2 / 4.0, 1 / 4.0, 0 };
		double[] ob = new double[] { 0, 1 / 4.0, 3 / 4.0, 0, 1 / 4.0, 2 / 4.0, 3 / 4.0 };
		
		double blackleft = blackKeyWidth * ob[i];
		double blackright = blackKeyWidth * oa[i];
		// The lowest key (note 21) has no black key below it, and the top key (octave 7) has none
		// above it.
		if (octave == -1 && i == 5) blackleft = 0;
		if (octave == 7) blackright = 0;
		
		var material = CreateMaterial(Colors.White);
		var mesh = new MeshGeometry3D();
		Point3D[] point = {
			new Point3D(x1, y3, h),
			new Point3D(x2, y3, h),
			new Point3D(x2, y2, h),
			new Point3D(x1, y2, h),
			new Point3D(x2 - blackright, y2, h),
			new Point3D(x2 - blackright, y1, h),
			new Point3D(x1 + blackleft, y1, h),
			new Point3D(x1 + blackleft, y2, h),
		};

		AddQuad(mesh, point[0], point[1], point[2], point[3]);
		AddQuad(mesh, point[4], point[5], point[6], point[7]);
		
		// The bottom faces are the same outlines copied to z = 0.
		AddQuadProjectZ(mesh, point[0], point[1], point[2], point[3], z);
		AddQuadProjectZ(mesh, point[4], point[5], point[6], point[7], z);
		
		// Walls go from each outline edge down to z, walking around the key outline, including the
		// steps into and out of the notch.
		AddQuadProjectZ(mesh, point[0], point[1], z);
		AddQuadProjectZ(mesh, point[1], point[2], z);
		AddQuadProjectZ(mesh, point[2], point[4], z);
		AddQuadProjectZ(mesh, point[4], point[5], z);
		AddQuadProjectZ(mesh, point[5], point[6], z);
		AddQuadProjectZ(mesh, point[6], point[7], z);
		AddQuadProjectZ(mesh, point[7], point[3], z);
		AddQuadProjectZ(mesh, point[3], point[0], z);
		var model = new GeometryModel3D(mesh, material);
		model.BackMaterial = material;
		group.Children.Add(model);
		return model;
	}

	/// <summary>
	/// Stands on the white-key top at h and rises to ht = 32. The top is 1 narrower on each side,
	/// and the front slopes from y -99 at the base to -92 at the top.
	/// </summary>
	GeometryModel3D AddBlackKey(int i, int octave, Model3DGroup group) {
		double x1 = GetBlackKeyLeftPosition(octave, i);
		double x2 = x1 + blackKeyWidth;
		double x1t = x1 + (blackKeyWidth - blackKeyWidthTop) / 2;
		double x2t = x2 - (blackKeyWidth - blackKeyWidthTop) / 2;
		double y1 = 0;
		double y2 = -blackKeylength + blackFront;
		double y2t = -blackKeylength + keyDistance / 2;
		double z = 0;
		double h = whiteKeyHeight;
		double ht = whiteKeyHeight + blackKeyHeight;
		
		var material = CreateMaterial(Colors.Black);
		var mesh = new MeshGeometry3D();
		Point3D[] point = {
			new Point3D(x1, y2t, h),//0
			new Point3D(x2, y2t, h),//1
			new Point3D(x2t, y2, ht),//2
			new Point3D(x2t, y1, ht),//3
			new Point3D(x1t, y1, ht),//4
			new Point3D(x1t, y2, ht),//5
			new Point3D(x2, y2, h),//6
			new Point3D(x2, y1, h),//7
			new Point3D(x1, y1, h),//8
			new Point3D(x1, y2, h),//9
		};
		AddQuad(mesh, point[0], point[1], point[2], point[5]);
		AddQuad(mesh, point[2], point[3], point[4], point[5]);
		
		// Bottom at z = 0, then the slanted sides and the triangles closing the front corners.
		AddQuadProjectZ(mesh, point[0], point[1], point[7], point[8], z);
		AddQuad(mesh, point[2], point[3], point[7], point[6]);
		AddQuad(mesh, point[8], point[9], point[5], point[4]);
		
		AddTriangle(mesh, point[1], point[6], point[2]);
		AddTriangle(mesh, point[5], point[9], point[0]);

		AddQuad(mesh, point[3], point[7], point[8], point[4]);
		
		// Walls from the base outline down to z = 0, so the body reaches below the white-key top.
		AddQuadProjectZ(mesh, point[0], point[1], z);
		AddQuadProjectZ(mesh, point[1], point[7], z);
		AddQuadProjectZ(mesh, point[7], point[8], z);
		AddQuadProjectZ(mesh, point[8], point[0], z);
		AddQuadProjectZ(mesh, point[4], point[5], z);
		AddQuadProjectZ(mesh, point[5], point[0], z);
		var model = new GeometryModel3D(mesh, material);
		model.BackMaterial = material;
		group.Children.Add(model);
		return model;
	}

	/// <summary>
	/// Each call returns a new group of diffuse colour plus a white specular highlight of power 15,
	/// so no instance is shared between keys.
	/// </summary>
	Material CreateMaterial(Color c) {
		var materials = new MaterialGroup();
		materials.Children.Add(new DiffuseMaterial(new SolidColorBrush(c)));
		materials.Children.Add(new SpecularMaterial(Brushes.White, 15));
		return materials;
	}
	
	void AddQuadProjectZ(MeshGeometry3D mesh, Point3D p0, Point3D p1, double z0) {
		var p0n = new Point3D(p0.X, p0.Y, z0);
		var p1n = new Point3D(p1.X, p1.Y, z0);
		AddQuad(mesh, p0, p1, p1n, p0n);
	}
	
	void AddTriangle(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2) {
		int p = mesh.Positions.Count;
		mesh.Positions.Add(p0);
		mesh.Positions.Add(p1);
		mesh.Positions.Add(p2);
		
		// The normal follows the p0, p1, p2 winding by the right-hand rule, so reversing the point
		// order flips the face.
		Vector3D n = Vector3D.CrossProduct(p1 - p0, p2 - p1);
		n.Normalize();
		mesh.Normals.Add(n);
		mesh.Normals.Add(n);
		mesh.Normals.Add(n);
		
		mesh.TriangleIndices.Add(p);
		mesh.TriangleIndices.Add(p+1);
		mesh.TriangleIndices.Add(p+2);
	}
	
	/// <summary>
	/// Fills the quad with an n by m grid: rows interpolate along p0 to p1 and p3 to p2, and
	/// columns between them, all sharing one flat normal. With n = m = 8 that is 81 vertices and
	/// 128 triangles.
	/// </summary>
	void AddMesh(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3, int n, int m) {
		Vector3D normal = Vector3D.CrossProduct(p1 - p0, p2 - p1);
		normal.Normalize();
		int p = mesh.Positions.Count;
		for(int i = 0; i <= n; i++) {
			double dn = 1.0 * i / n;
			var p0n = p0 + (p1 - p0) * dn;
			var p1n = p3 + (p2 - p3) * dn;
			for(int j = 0; j <= m; j++) {
				double dm = 1.0 * j / m;
				var pn = p0n + (p1n - p0n) * dm;
				mesh.Positions.Add(pn);
				mesh.Normals.Add(normal);
			}
		}
		for(int i = 0; i < n; i++) {
			for(int j = 0; j < m; j++) {
				// Vertices are stored row by row, m + 1 per row, and each cell becomes two
				// triangles.
				int p00 = p+i*(m+1)+j;
				int p01 = p+(i+1)*(m+1)+j;
				int p11 = p+(i+1)*(m+1)+j+1;
				int p10 = p+i*(m+1)+j+1;
				mesh.TriangleIndices.Add(p00);
				mesh.TriangleIndices.Add(p01);
				mesh.TriangleIndices.Add(p11);
				mesh.TriangleIndices.Add(p11);
				mesh.TriangleIndices.Add(p10);
				mesh.TriangleIndices.Add(p00);
			}
		}
	}

	/// <summary>
	/// Vertices are not shared with neighbouring faces, so each face keeps its own flat normal.
	/// </summary>
	void AddQuad(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3) {
		int p = mesh.Positions.Count;
		mesh.Positions.Add(p0);
		mesh.Positions.Add(p1);
		mesh.Positions.Add(p2);
		mesh.Positions.Add(p3);
		
		Vector3D n = Vector3D.CrossProduct(p1 - p0, p2 - p1);
		n.Normalize();
		mesh.Normals.Add(n);
		mesh.Normals.Add(n);
		mesh.Normals.Add(n);
		mesh.Normals.Add(n);
		
		mesh.TriangleIndices.Add(p);
		mesh.TriangleIndices.Add(p+1);
		mesh.TriangleIndices.Add(p+2);
		mesh.TriangleIndices.Add(p+2);
		mesh.TriangleIndices.Add(p+3);
		mesh.TriangleIndices.Add(p);
	}
	
	/// <summary>
	/// The same quad flattened to height z0, with its winding unchanged.
	/// </summary>
	void AddQuadProjectZ(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3, double z0) {
		var p0n = new Point3D(p0.X, p0.Y, z0);
		var p1n = new Point3D(p1.X, p1.Y, z0);
		var p2n = new Point3D(p2.X, p2.Y, z0);
		var p3n = new Point3D(p3.X, p3.Y, z0);
		AddQuad(mesh, p0n, p1n, p2n, p3n);
	}

	/// <summary>
	/// Returns 0 for any model that is not a key, such as the strip, back or sides.
	/// </summary>
	public int GetKeyNumber(GeometryModel3D model) {
		if (!keyToNote.ContainsKey(model)) {
			return 0;
		}
		return keyToNote[model];
	}
}
}

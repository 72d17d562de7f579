#nullable enable
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using System.Text;
using ACadSharp.XData;
using DwgViewer.Engine.Models;
using Color = ACadSharp.Color;
using CsXY = CSMath.XY;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
	private static void AppendLiveRenderEntityToCollection(CadRenderEntity uEnt, CadObjectCollection<Entity> targetCollection, CadDocument doc)
	{
		// Composite entities are flattened: only leaf sub-entities are written, never the parent
		// itself.
		if (uEnt.SubEntities.Count > 0)
		{
			foreach (CadRenderEntity subEntity in uEnt.SubEntities)
			{
				AppendLiveRenderEntityToCollection(subEntity, targetCollection, doc);
			}
			return;
		}
		Layer layer;
		// Unknown layer names fall back to layer "0".
		if (!doc.Layers.TryGetValue(uEnt.LayerName, out layer))
		{
			layer = doc.Layers["0"];
		}
		Color color = (uEnt.IsColorByLayer ? Color.ByLayer : ResolveAcadIndexColor(uEnt.AciColorIndex, uEnt.ColorR, uEnt.ColorG, uEnt.ColorB));
		switch (uEnt.Kind)
		{
		case CadEntityKind.Line:
			targetCollection.Add(new Line
			{
				Layer = layer,
				Color = color,
				StartPoint = new XYZ(uEnt.StartPoint.X, uEnt.StartPoint.Y, 0.0),
				EndPoint = new XYZ(uEnt.EndPoint.X, uEnt.EndPoint.Y, 0.0)
			});
			break;
		case CadEntityKind.Polyline:
		case CadEntityKind.SolidFill:
			// Polylines with fewer than two vertices are dropped; solid fills are written only as
			// outlines.
			if (uEnt.Vertices.Count >= 2)
			{
				LwPolyline lwPolyline = new LwPolyline
				{
					Layer = layer,
					Color = color,
					IsClosed = uEnt.IsClosed
				};
				foreach (CadPoint2D vertex in uEnt.Vertices)
				{
					lwPolyline.Vertices.Add(new LwPolyline.Vertex(new XY(vertex.X, vertex.Y)));
				}
				targetCollection.Add(lwPolyline);
			}
			break;
		case CadEntityKind.Circle:
			targetCollection.Add(new Circle
			{
				Layer = layer,
				Color = color,
				Center = new XYZ(uEnt.Center.X, uEnt.Center.Y, 0.0),
				Radius = Math.Max(0.01, uEnt.RadiusX)
			});
			break;
		case CadEntityKind.Arc:
			targetCollection.Add(new Arc
			{
				Layer = layer,
				Color = color,
				Center = new XYZ(uEnt.Center.X, uEnt.Center.Y, 0.0),
				Radius = Math.Max(0.01, uEnt.RadiusX),
				StartAngle = uEnt.StartAngleDeg * Math.PI / 180.0,
				EndAngle = uEnt.EndAngleDeg * Math.PI / 180.0
			});
			break;
		case CadEntityKind.Text:
			if (!string.IsNullOrWhiteSpace(uEnt.TextValue))
			{
				targetCollection.Add(CreateAcadTextEntityFromRenderEntity(uEnt, layer, color, doc));
			}
			break;
		// Dimensions are exploded into two vertical extension lines and a horizontal dimension
		// line at the dimension line's Y.
		case CadEntityKind.Dimension:
			targetCollection.Add(new Line
			{
				Layer = layer,
				Color = color,
				StartPoint = new XYZ(uEnt.DimExtPoint1.X, uEnt.DimExtPoint1.Y, 0.0),
				EndPoint = new XYZ(uEnt.DimExtPoint1.X, uEnt.DimLinePoint.Y, 0.0)
			});
			targetCollection.Add(new Line
			{
				Layer = layer,
				Color = color,
				StartPoint = new XYZ(uEnt.DimExtPoint2.X, uEnt.DimExtPoint2.Y, 0.0),
				EndPoint = new XYZ(uEnt.DimExtPoint2.X, uEnt.DimLinePoint.Y, 0.0)
			});
			targetCollection.Add(new Line
			{
				Layer = layer,
				Color = color,
				StartPoint = new XYZ(uEnt.DimExtPoint1.X, uEnt.DimLinePoint.Y, 0.0),
				EndPoint = new XYZ(uEnt.DimExtPoint2.X, uEnt.DimLinePoint.Y, 0.0)
			});
			if (!string.IsNullOrWhiteSpace(uEnt.TextValue))
			{
				// Dimension text uses its own color rather than the dimension line color.
				Color color2 = ResolveAcadIndexColor(uEnt.DimTextAci, uEnt.DimTextColorR, uEnt.DimTextColorG, uEnt.DimTextColorB);
				targetCollection.Add(CreateAcadTextEntityFromRenderEntity(uEnt, layer, color2, doc));
			}
			break;
		}
	}

	private static void WriteCadDocumentToFile(CadDocument doc, string savePath, string ext)
	{
		// Registers code-page encodings so non-UTF text can be written; registering again is
		// harmless.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		if (string.Equals(ext, ".dxf", StringComparison.OrdinalIgnoreCase))
		{
			SanitizeCadDocumentForDxfExport(doc);
			using (FileStream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using DxfWriter dxfWriter = new DxfWriter(stream, doc, binary: false);
				dxfWriter.Write();
			}
			// The DXF is fixed up as a text file after the writer has closed it.
			PostProcessDxfTextFileForAutoCadCompatibility(savePath);
		}
		else
		{
			CadDocument cleanDoc = BuildCleanDwgDocument(doc);
			using FileStream stream2 = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None);
			using DwgWriter dwgWriter = new DwgWriter(stream2, cleanDoc);
			dwgWriter.Write();
		}
	}

	private static CadDocument BuildCleanDwgDocument(CadDocument srcDoc)
	{
		// Output is always written as AC1015 regardless of the source version.
		CadDocument cadDocument = new CadDocument(ACadVersion.AC1015);
		if (cadDocument.Header != null)
		{
			cadDocument.Header.Version = ACadVersion.AC1015;
			cadDocument.Header.CodePage = "kcs5601";
			cadDocument.Header.ShowModelSpace = true;
		}
		if (srcDoc.BlockRecords != null)
		{
			foreach (BlockRecord blockRecord in srcDoc.BlockRecords)
			{
				// The source document is modified in place: its extended data, hatch seed points
				// and multileaders are stripped before copying. Leaders and dimensions keep their
				// extended data until the copy below takes its safe records.
				blockRecord.ExtendedData?.Clear();
				ReplaceMultiLeadersInCollection(blockRecord.Entities);
				foreach (Entity entity in blockRecord.Entities)
				{
					if (entity is not Leader and not Dimension) entity.ExtendedData?.Clear();
					if (entity is Hatch hatch)
					{
						hatch.SeedPoints.Clear();
					}
				}
			}
		}
		if (srcDoc.Layers != null)
		{
			foreach (Layer layer in srcDoc.Layers)
			{
				if (string.IsNullOrWhiteSpace(layer.Name))
				{
					continue;
				}
				// Layers already present in the new document (such as "0") keep their object and
				// only take color, visibility and line weight.
				if (cadDocument.Layers.TryGetValue(layer.Name, out var value))
				{
					value.Color = layer.Color;
					value.IsOn = layer.IsOn;
					value.LineWeight = layer.LineWeight;
					continue;
				}
				try
				{
					Layer layer2 = (Layer)layer.Clone();
					layer2.ExtendedData?.Clear();
					cadDocument.Layers.Add(layer2);
				}
				catch
				{
					// Fallback copy when cloning fails keeps just name, color and visibility.
					cadDocument.Layers.Add(new Layer(layer.Name)
					{
						Color = layer.Color,
						IsOn = layer.IsOn
					});
				}
			}
		}
		CadObjectCollection<Entity> cadObjectCollection = srcDoc.Entities;
		// When model space is empty, the paper-space block with the most entities is used as the
		// source instead.
		if (!cadObjectCollection.Any() && srcDoc.BlockRecords != null)
		{
			BlockRecord? blockRecord2 = srcDoc.BlockRecords.Where((BlockRecord br) => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase)).OrderByDescending((BlockRecord br) => br.Entities.Count)
				.FirstOrDefault();
			if (blockRecord2 != null)
			{
				cadObjectCollection = blockRecord2.Entities;
			}
		}
		ReplaceMultiLeadersInCollection(cadObjectCollection);
		foreach (Entity entity2 in cadObjectCollection)
		{
			// Multileaders were just replaced by plain entities; this skips any that remained in
			// the collection.
			if (entity2 is MultiLeader)
			{
				continue;
			}
			try
			{
				// Entities that fail to clone are silently skipped, so the saved drawing can be
				// missing some of them.
				Entity entity3 = (Entity)entity2.Clone();
				entity3.ExtendedData?.Clear();
				// Leaders and dimensions get filtered ACAD extended data back after the blanket
				// clear.
				if (entity2 is Leader || entity2 is Dimension)
				{
					CopySafeXDataForCleanDoc(entity2, entity3, cadDocument);
				}
				Hatch? hatch2 = entity3 as Hatch;
				if (hatch2 != null)
				{
					hatch2.SeedPoints.Clear();
				}
				cadDocument.Entities.Add(entity3);
			}
			catch
			{
			}
		}
		if (cadDocument.DimensionStyles != null)
		{
			foreach (DimensionStyle dimensionStyle in cadDocument.DimensionStyles)
			{
				dimensionStyle.ExtendedData?.Clear();
			}
		}
		if (cadDocument.LineTypes != null)
		{
			foreach (LineType lineType in cadDocument.LineTypes)
			{
				lineType.ExtendedData?.Clear();
			}
		}
		if (cadDocument.TextStyles != null)
		{
			foreach (TextStyle textStyle in cadDocument.TextStyles)
			{
				textStyle.ExtendedData?.Clear();
			}
		}
		if (cadDocument.BlockRecords != null)
		{
			foreach (BlockRecord blockRecord3 in cadDocument.BlockRecords)
			{
				blockRecord3.ExtendedData?.Clear();
				foreach (Entity entity4 in blockRecord3.Entities)
				{
					// Leaders and dimensions hold only the safe records copied above.
					if (entity4 is not Leader and not Dimension) entity4.ExtendedData?.Clear();
					if (entity4 is Hatch hatch3)
					{
						hatch3.SeedPoints.Clear();
					}
				}
			}
		}
		return cadDocument;
	}

	private static void CopySafeXDataForCleanDoc(Entity src, Entity dst, CadDocument cleanDoc)
	{
		if (src.ExtendedData == null || dst.ExtendedData == null)
		{
			return;
		}
		foreach (KeyValuePair<AppId, ACadSharp.XData.ExtendedData> item in src.ExtendedData)
		{
			string name = item.Key?.Name ?? string.Empty;
			// Only the ACAD application's records are kept; every other app's extended data is
			// discarded.
			if (!name.Equals("ACAD", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			List<ExtendedDataRecord> records = item.Value.Records;
			if (records == null || records.Count == 0)
			{
				continue;
			}
			List<ExtendedDataRecord> list = new List<ExtendedDataRecord>();
			for (int i = 0; i < records.Count; i++)
			{
				ExtendedDataRecord extendedDataRecord = records[i];
				if (extendedDataRecord is ExtendedDataHandle || extendedDataRecord is ExtendedDataBinaryChunk)
				{
					continue;
				}
				// A 16-bit integer immediately followed by a handle or binary chunk is taken as
				// that record's tag and dropped with it.
				if (extendedDataRecord is ExtendedDataInteger16 && i + 1 < records.Count && (records[i + 1] is ExtendedDataHandle || records[i + 1] is ExtendedDataBinaryChunk))
				{
					i++;
					continue;
				}
				list.Add(extendedDataRecord);
			}
			if (list.Count != 0)
			{
				// The AppId must exist in the clean document's table before extended data can
				// reference it.
				if (!cleanDoc.AppIds.TryGetValue(name, out var value))
				{
					value = new AppId(name);
					cleanDoc.AppIds.Add(value);
				}
				dst.ExtendedData.Add(value, list);
			}
		}
	}

	private static void ReplaceMultiLeadersInCollection(CadObjectCollection<Entity> collection)
	{
		if (collection == null || !collection.Any())
		{
			return;
		}
		// Snapshot into a list first because the loop below removes from and adds to the same
		// collection.
		List<MultiLeader> list = collection.OfType<MultiLeader>().ToList();
		if (list.Count == 0)
		{
			return;
		}
		foreach (MultiLeader item in list)
		{
			// The multileader is removed even when it has no context data, so such leaders vanish
			// without replacement.
			collection.Remove(item);
			MultiLeaderObjectContextData contextData = item.ContextData;
			if (contextData == null)
			{
				continue;
			}
			Layer layer = item.Layer;
			Color color = item.Color;
			// Arrowhead sizes of 0.1 or less are treated as unset and replaced by 2.5.
			double num = ((item.ArrowheadSize > 0.1) ? item.ArrowheadSize : 2.5);
			foreach (MultiLeaderObjectContextData.LeaderRoot leaderRoot in contextData.LeaderRoots)
			{
				CsXY csXY = new CsXY(leaderRoot.ConnectionPoint.X, leaderRoot.ConnectionPoint.Y);
				// A near-zero per-root landing distance falls back to the multileader's own value.
				double num2 = ((leaderRoot.LandingDistance > 0.01) ? leaderRoot.LandingDistance : item.LandingDistance);
				// The dogleg runs left only when the root direction has a clearly negative X;
				// vertical or unset directions fall back to the right.
				double num3 = ((leaderRoot.Direction.X < -0.0001) ? (-1.0) : 1.0);
				CsXY landingEnd = new CsXY(csXY.X + num3 * num2, csXY.Y);
				foreach (MultiLeaderObjectContextData.LeaderLine line in leaderRoot.Lines)
				{
					List<CsXY> list2 = line.Points.Select((XYZ p) => new CsXY(p.X, p.Y)).ToList();
					// Leader points usually stop short of the connection point, so it is appended
					// unless the last point already lies within 0.001 of it.
					if (list2.Count == 0 || Math.Sqrt(Math.Pow(list2[list2.Count - 1].X - csXY.X, 2.0) + Math.Pow(list2[list2.Count - 1].Y - csXY.Y, 2.0)) > 0.001)
					{
						list2.Add(csXY);
					}
					// The landing segment is added only with dogleg enabled, a positive landing
					// length, and an end distinct from the current last point.
					if (item.EnableDogleg && num2 > 0.001 && Math.Sqrt(Math.Pow(list2[list2.Count - 1].X - landingEnd.X, 2.0) + Math.Pow(list2[list2.Count - 1].Y - landingEnd.Y, 2.0)) > 0.001)
					{
						list2.Add(landingEnd);
					}
					if (list2.Count < 2)
					{
						continue;
					}
					LwPolyline lwPolyline = new LwPolyline
					{
						Layer = layer,
						Color = color,
						IsClosed = false
					};
					foreach (CsXY item2 in list2)
					{
						lwPolyline.Vertices.Add(new LwPolyline.Vertex(item2));
					}
					collection.Add(lwPolyline);
					// Arrow direction is the first leader segment, from the arrow tip (point 0)
					// toward the next point; a zero-length first segment gets no arrowhead.
					double num4 = list2[1].X - list2[0].X;
					double num5 = list2[1].Y - list2[0].Y;
					double num6 = Math.Sqrt(num4 * num4 + num5 * num5);
					if (num6 > 1E-06)
					{
						double num7 = num4 / num6;
						double num8 = num5 / num6;
						double num9 = -num8;
						double x = num7;
						// Arrowhead half-width is 18% of its length, e.g. size 2.5 gives a
						// 2.5-long, 0.9-wide triangle.
						double num10 = num * 0.18;
						LwPolyline lwPolyline2 = new LwPolyline
						{
							Layer = layer,
							Color = color,
							IsClosed = true
						};
						lwPolyline2.Vertices.Add(new LwPolyline.Vertex(list2[0]));
						// The two base corners sit one arrowhead length back along the segment,
						// offset either side by the perpendicular (-dy, dx).
						lwPolyline2.Vertices.Add(new LwPolyline.Vertex(new CsXY(list2[0].X + num7 * num + num9 * num10, list2[0].Y + num8 * num + x * num10)));
						lwPolyline2.Vertices.Add(new LwPolyline.Vertex(new CsXY(list2[0].X + num7 * num - num9 * num10, list2[0].Y + num8 * num - x * num10)));
						collection.Add(lwPolyline2);
					}
				}
			}
			if (!contextData.HasTextContents || string.IsNullOrWhiteSpace(contextData.TextLabel))
			{
				continue;
			}
			double num11 = ((contextData.TextHeight > 0.1) ? contextData.TextHeight : 3.0);
			MText mText = new MText
			{
				Layer = layer,
				Color = color,
				Value = contextData.TextLabel,
				Height = Math.Max(0.8, num11),
				InsertPoint = new XYZ(contextData.TextLocation.X, contextData.TextLocation.Y, 0.0)
			};
			if (item.TextStyle != null)
			{
				mText.Style = item.TextStyle;
			}
			collection.Add(mText);
		}
	}
}

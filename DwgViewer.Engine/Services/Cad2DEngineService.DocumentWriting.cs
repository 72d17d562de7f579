/*
 * Turns render entities into ACadSharp entities and writes a CadDocument to a DXF or DWG file. DXF
 * output writes the given document after sanitizing it and then post-processes the written text
 * file. DWG output first builds a new AC1015 document. That build copies layers and entities from
 * the source, clears extended data except filtered ACAD records on leaders and dimensions, empties
 * hatch seed points, and replaces multileaders with polylines, arrowheads and MText. The build
 * also changes the source document in place.
 */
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
	/// <summary>
	/// Entities with sub-entities are flattened recursively, so only leaf entities are added and
	/// the parent itself adds nothing. Layers that are not found fall back to layer "0".
	/// </summary>
	private static void AppendLiveRenderEntityToCollection(CadRenderEntity uEnt, CadObjectCollection<Entity> targetCollection, CadDocument doc)
	{
		if (uEnt.SubEntities.Count > 0)
		{
			foreach (CadRenderEntity subEntity in uEnt.SubEntities)
			{
				AppendLiveRenderEntityToCollection(subEntity, targetCollection, doc);
			}
			return;
		}
		Layer layer;
		if (!doc.Layers.TryGetValue(uEnt.LayerName, out layer))
		{
			layer = doc.Layers["0"];
		}
		// A by-layer flag wins; otherwise the colour comes from the ACI index and RGB values
		// through ResolveAcadIndexColor.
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
			// Solid fills are written as outline polylines like any polyline, and shapes with
			// fewer than two vertices are dropped without notice.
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
		// A dimension is approximated as three lines: each extension point is carried vertically
		// to the dimension line's Y, and a horizontal line joins the two. With ext points (0,0)
		// and (10,0) and a dimension-line Y of 5, this gives (0,0)-(0,5), (10,0)-(10,5) and
		// (0,5)-(10,5).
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
				// Dimension text takes its own colour instead of the entity colour used for the
				// three lines.
				Color dimTextColor = ResolveAcadIndexColor(uEnt.DimTextAci, uEnt.DimTextColorR, uEnt.DimTextColorG, uEnt.DimTextColorB);
				targetCollection.Add(CreateAcadTextEntityFromRenderEntity(uEnt, layer, dimTextColor, doc));
			}
			break;
		}
	}

	private static void WriteCadDocumentToFile(CadDocument doc, string savePath, string ext)
	{
		// Registers code-page encodings so the writers can encode text in non-Unicode code pages.
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		if (string.Equals(ext, ".dxf", StringComparison.OrdinalIgnoreCase))
		{
			SanitizeCadDocumentForDxfExport(doc);
			// The using block closes the file before the post-processing step reopens it by path.
			using (FileStream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using DxfWriter dxfWriter = new DxfWriter(stream, doc, binary: false);
				dxfWriter.Write();
			}
			PostProcessDxfTextFileForAutoCadCompatibility(savePath);
		}
		else
		{
			// Only DWG output goes through the rebuilt document; the DXF branch writes the
			// original document.
			CadDocument cleanDoc = BuildCleanDwgDocument(doc);
			using FileStream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None);
			using DwgWriter dwgWriter = new DwgWriter(stream, cleanDoc);
			dwgWriter.Write();
		}
	}

	private static CadDocument BuildCleanDwgDocument(CadDocument srcDoc)
	{
		CadDocument cleanDoc = new CadDocument(ACadVersion.AC1015);
		if (cleanDoc.Header != null)
		{
			cleanDoc.Header.Version = ACadVersion.AC1015;
			cleanDoc.Header.CodePage = "kcs5601";
			cleanDoc.Header.ShowModelSpace = true;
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
				// The new document already holds some layers, such as "0". For these, only colour,
				// on state and line weight are copied, and no second layer with the same name is
				// added.
				if (cleanDoc.Layers.TryGetValue(layer.Name, out var existingLayer))
				{
					existingLayer.Color = layer.Color;
					existingLayer.IsOn = layer.IsOn;
					existingLayer.LineWeight = layer.LineWeight;
					continue;
				}
				// If cloning fails, a bare layer with the same name, colour and on state is added,
				// so that name still exists for entities that refer to it.
				try
				{
					Layer layerCopy = (Layer)layer.Clone();
					layerCopy.ExtendedData?.Clear();
					cleanDoc.Layers.Add(layerCopy);
				}
				catch
				{
					cleanDoc.Layers.Add(new Layer(layer.Name)
					{
						Color = layer.Color,
						IsOn = layer.IsOn
					});
				}
			}
		}
		CadObjectCollection<Entity> sourceEntities = srcDoc.Entities;
		// When model space is empty, the block record whose name contains "Paper_Space" and that
		// holds the most entities is used instead. For example, "*Paper_Space0" with 40 entities
		// is chosen over "*Paper_Space1" with 3.
		if (!sourceEntities.Any() && srcDoc.BlockRecords != null)
		{
			BlockRecord? paperSpaceRecord = srcDoc.BlockRecords.Where((BlockRecord br) => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase)).OrderByDescending((BlockRecord br) => br.Entities.Count)
				.FirstOrDefault();
			if (paperSpaceRecord != null)
			{
				sourceEntities = paperSpaceRecord.Entities;
			}
		}
		// Multileaders are replaced inside the source collection itself, so the source entities
		// change too.
		ReplaceMultiLeadersInCollection(sourceEntities);
		foreach (Entity sourceEntity in sourceEntities)
		{
			if (sourceEntity is MultiLeader)
			{
				continue;
			}
			// Any entity whose clone or insertion throws is skipped, and copying continues with
			// the next one.
			try
			{
				Entity entityCopy = (Entity)sourceEntity.Clone();
				entityCopy.ExtendedData?.Clear();
				// The cleared copy receives only the filtered ACAD records from the source.
				if (sourceEntity is Leader || sourceEntity is Dimension)
				{
					CopySafeXDataForCleanDoc(sourceEntity, entityCopy, cleanDoc);
				}
				Hatch? hatchCopy = entityCopy as Hatch;
				if (hatchCopy != null)
				{
					hatchCopy.SeedPoints.Clear();
				}
				cleanDoc.Entities.Add(entityCopy);
			}
			catch
			{
			}
		}
		if (cleanDoc.DimensionStyles != null)
		{
			foreach (DimensionStyle dimensionStyle in cleanDoc.DimensionStyles)
			{
				dimensionStyle.ExtendedData?.Clear();
			}
		}
		if (cleanDoc.LineTypes != null)
		{
			foreach (LineType lineType in cleanDoc.LineTypes)
			{
				lineType.ExtendedData?.Clear();
			}
		}
		if (cleanDoc.TextStyles != null)
		{
			foreach (TextStyle textStyle in cleanDoc.TextStyles)
			{
				textStyle.ExtendedData?.Clear();
			}
		}
		// This pass also reaches the copied entities, because the document's Entities are the
		// model-space block record's entities.
		if (cleanDoc.BlockRecords != null)
		{
			foreach (BlockRecord cleanBlockRecord in cleanDoc.BlockRecords)
			{
				cleanBlockRecord.ExtendedData?.Clear();
				foreach (Entity blockEntity in cleanBlockRecord.Entities)
				{
					// Leaders and dimensions hold only the safe records copied above.
					if (blockEntity is not Leader and not Dimension) blockEntity.ExtendedData?.Clear();
					if (blockEntity is Hatch blockHatch)
					{
						blockHatch.SeedPoints.Clear();
					}
				}
			}
		}
		return cleanDoc;
	}

	/// <summary>
	/// Copies only ACAD-application extended data and leaves out handle and binary-chunk records.
	/// It returns early when either entity has no extended data collection.
	/// </summary>
	private static void CopySafeXDataForCleanDoc(Entity src, Entity dst, CadDocument cleanDoc)
	{
		if (src.ExtendedData == null || dst.ExtendedData == null)
		{
			return;
		}
		foreach (KeyValuePair<AppId, ACadSharp.XData.ExtendedData> appData in src.ExtendedData)
		{
			// A null key yields an empty name, which then fails the ACAD check and is skipped.
			string name = appData.Key?.Name ?? string.Empty;
			if (!name.Equals("ACAD", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			List<ExtendedDataRecord> records = appData.Value.Records;
			if (records == null || records.Count == 0)
			{
				continue;
			}
			List<ExtendedDataRecord> safeRecords = new List<ExtendedDataRecord>();
			for (int i = 0; i < records.Count; i++)
			{
				ExtendedDataRecord record = records[i];
				if (record is ExtendedDataHandle || record is ExtendedDataBinaryChunk)
				{
					continue;
				}
				// A 16-bit integer directly before a handle or binary chunk is dropped together
				// with it. The i++ skips that following record, so [Int16, Handle, Real] becomes
				// [Real].
				if (record is ExtendedDataInteger16 && i + 1 < records.Count && (records[i + 1] is ExtendedDataHandle || records[i + 1] is ExtendedDataBinaryChunk))
				{
					i++;
					continue;
				}
				safeRecords.Add(record);
			}
			if (safeRecords.Count != 0)
			{
				// The AppId is looked up or created in the new document, so the copied data refers
				// to that document's own AppId.
				if (!cleanDoc.AppIds.TryGetValue(name, out var appId))
				{
					appId = new AppId(name);
					cleanDoc.AppIds.Add(appId);
				}
				dst.ExtendedData.Add(appId, safeRecords);
			}
		}
	}

	private static void ReplaceMultiLeadersInCollection(CadObjectCollection<Entity> collection)
	{
		if (collection == null || !collection.Any())
		{
			return;
		}
		// The list is collected before the loop because the loop removes items from and adds items
		// to the collection.
		List<MultiLeader> multiLeaders = collection.OfType<MultiLeader>().ToList();
		if (multiLeaders.Count == 0)
		{
			return;
		}
		foreach (MultiLeader multiLeader in multiLeaders)
		{
			collection.Remove(multiLeader);
			MultiLeaderObjectContextData contextData = multiLeader.ContextData;
			// A multileader without context data is removed and nothing replaces it.
			if (contextData == null)
			{
				continue;
			}
			Layer layer = multiLeader.Layer;
			Color color = multiLeader.Color;
			// Arrowhead sizes of 0.1 or less fall back to 2.5, and root landing distances of 0.01
			// or less fall back to the multileader's own landing distance.
			double arrowSize = ((multiLeader.ArrowheadSize > 0.1) ? multiLeader.ArrowheadSize : 2.5);
			foreach (MultiLeaderObjectContextData.LeaderRoot leaderRoot in contextData.LeaderRoots)
			{
				CsXY rootPt = new CsXY(leaderRoot.ConnectionPoint.X, leaderRoot.ConnectionPoint.Y);
				double landingDist = ((leaderRoot.LandingDistance > 0.01) ? leaderRoot.LandingDistance : multiLeader.LandingDistance);
				// The landing runs left only when the direction's X is clearly negative. A root at
				// (10,5) with landing 2 and direction X of -1 ends at (8,5).
				double dirSign = ((leaderRoot.Direction.X < -0.0001) ? (-1.0) : 1.0);
				CsXY landingEnd = new CsXY(rootPt.X + dirSign * landingDist, rootPt.Y);
				foreach (MultiLeaderObjectContextData.LeaderLine line in leaderRoot.Lines)
				{
					List<CsXY> points = line.Points.Select((XYZ p) => new CsXY(p.X, p.Y)).ToList();
					// The leader path is made to end at the root point, within a 0.001 tolerance.
					// An empty point list becomes just the root, and it is later dropped unless a
					// dogleg adds a second point.
					if (points.Count == 0 || Math.Sqrt(Math.Pow(points[points.Count - 1].X - rootPt.X, 2.0) + Math.Pow(points[points.Count - 1].Y - rootPt.Y, 2.0)) > 0.001)
					{
						points.Add(rootPt);
					}
					// When doglegs are enabled, a horizontal landing segment is appended after the
					// root point.
					if (multiLeader.EnableDogleg && landingDist > 0.001 && Math.Sqrt(Math.Pow(points[points.Count - 1].X - landingEnd.X, 2.0) + Math.Pow(points[points.Count - 1].Y - landingEnd.Y, 2.0)) > 0.001)
					{
						points.Add(landingEnd);
					}
					if (points.Count < 2)
					{
						continue;
					}
					LwPolyline lwPolyline = new LwPolyline
					{
						Layer = layer,
						Color = color,
						IsClosed = false
					};
					foreach (CsXY point in points)
					{
						lwPolyline.Vertices.Add(new LwPolyline.Vertex(point));
					}
					collection.Add(lwPolyline);
					// The arrowhead sits at the first point and points along the first segment.
					// Its base lies arrowSize along that segment, and its half-width is
					// 0.18·arrowSize, measured along the perpendicular (-uy, ux).
					double dx = points[1].X - points[0].X;
					double dy = points[1].Y - points[0].Y;
					double len = Math.Sqrt(dx * dx + dy * dy);
					if (len > 1E-06)
					{
						double ux = dx / len;
						double uy = dy / len;
						double px = -uy;
						double halfW = arrowSize * 0.18;
						LwPolyline arrowHead = new LwPolyline
						{
							Layer = layer,
							Color = color,
							IsClosed = true
						};
						arrowHead.Vertices.Add(new LwPolyline.Vertex(points[0]));
						// With arrowSize 2.5 and a segment direction of (1,0), halfW is 0.45. The
						// base corners are then (x0+2.5, y0+0.45) and (x0+2.5, y0-0.45).
						arrowHead.Vertices.Add(new LwPolyline.Vertex(new CsXY(points[0].X + ux * arrowSize + px * halfW, points[0].Y + uy * arrowSize + ux * halfW)));
						arrowHead.Vertices.Add(new LwPolyline.Vertex(new CsXY(points[0].X + ux * arrowSize - px * halfW, points[0].Y + uy * arrowSize - ux * halfW)));
						collection.Add(arrowHead);
					}
				}
			}
			if (!contextData.HasTextContents || string.IsNullOrWhiteSpace(contextData.TextLabel))
			{
				continue;
			}
			// Text heights of 0.1 or less become 3.0, and heights just above 0.1 are then raised
			// to at least 0.8, so 0.5 is written as 0.8.
			double textHeight = ((contextData.TextHeight > 0.1) ? contextData.TextHeight : 3.0);
			MText mText = new MText
			{
				Layer = layer,
				Color = color,
				Value = contextData.TextLabel,
				Height = Math.Max(0.8, textHeight),
				InsertPoint = new XYZ(contextData.TextLocation.X, contextData.TextLocation.Y, 0.0)
			};
			// Without a multileader text style, the MText keeps whatever style it starts with.
			if (multiLeader.TextStyle != null)
			{
				mText.Style = multiLeader.TextStyle;
			}
			collection.Add(mText);
		}
	}
}

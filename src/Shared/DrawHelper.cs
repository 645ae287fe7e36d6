/*
 * Debug drawing for a camera: 3D shapes are drawn at once with GL, while 2D shapes and text are
 * queued in static lists by any caller and drawn later. After the camera renders, OnPostRender
 * copies the material and default arrow size into statics and activates the material. It then
 * clears the text queues, raises DebugRenderEvent so subscribers can issue 3D draws, and flushes
 * the queued 2D lines and triangles in a 0 to 1 orthographic space. OnGUI lays out queued text
 * lines in up to three columns and draws the positioned labels; all instances share these queues.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Shared
{
    namespace DebugInfo
    {
        public class DrawHelper : MonoBehaviour
        {
            public Material debugMat;
            public float defaultArrowSize = 0.2f;
            public const float HorizontalMargin = 5;
            public const float VerticalMargin = 5;
            /// <summary>
            /// Lines per text column before DrawText starts another column, up to three columns.
            /// </summary>
            public int maxLinesPerColumn = 42;
            /// <summary>
            /// Default segment count for 3D circles and for 2D circles and ellipses.
            /// </summary>
            public const int NumStepsForCircle = 12;
            /// <summary>
            /// Fraction of a filling bar's width inset on each side of the fill.
            /// </summary>
            public const float BarMargin = 0.05f;
            /// <summary>
            /// Arrows whose squared length is below this, meaning lengths under 0.01, are skipped;
            /// it is also the tolerance for treating the arrow as parallel to world up.
            /// </summary>
            public const float Epsilon = 0.0001f;

            /// <summary>
            /// Queued 2D line in 0 to 1 viewport fractions, with z fixed at 0.
            /// </summary>
            public struct Line2DDesc
            {
                public Vector3 p0;
                public Vector3 p1;
                public Color col;

                public Line2DDesc(Vector2 start, Vector2 end, Color color)
                {
                    p0 = new Vector3(start.x, start.y, 0.0f);
                    p1 = new Vector3(end.x, end.y, 0.0f);
                    col = color;
                }
            }

            public struct Tri2DDesc
            {
                public Vector3 p0;
                public Vector3 p1;
                public Vector3 p2;
                public Color col;

                public Tri2DDesc(Vector2 p0, Vector2 p1, Vector2 p2, Color color)
                {
                    // Each Vector2 converts to a Vector3 with z 0 here.
                    this.p0 = p0;
                    this.p1 = p1;
                    this.p2 = p2;
                    col = color;
                }
            }

            /// <summary>
            /// Text label in GUI pixel space, whose origin is the top-left; every label gets a
            /// fixed 500 by 50 rect.
            /// </summary>
            public struct TextDesc
            {
                public const int width = 500;
                public const int height = 50;
                public int x;
                public int y;
                public string text;
                public Color col;

                public TextDesc(Vector2 pos, string text, Color c)
                {
                    // Converts a 0 to 1 position with a bottom-left origin into GUI pixels: (0.5,
                    // 0.25) on a 1920×1080 screen gives x 960, y 810.
                    this.x = (int)(pos.x * Screen.width);
                    this.y = (int)((1 - pos.y) * Screen.height);
                    this.text = text;
                    col = c;
                }

                public TextDesc(int x, int y, string text, Color c)
                {
                    this.x = x;
                    this.y = y;
                    this.text = text;
                    col = c;
                }
            }

            /// <summary>
            /// Static, so any code can queue shapes and text without a reference to a DrawHelper
            /// instance.
            /// </summary>
            private static List<Line2DDesc> listLines2D = new List<Line2DDesc>();
            private static List<Tri2DDesc> listTris2D = new List<Tri2DDesc>();
            private static List<TextDesc> listTextDescs = new List<TextDesc>();
            private static List<String> textLines = new List<String>();

            // Use this for initialization
            void Awake()
            {
                ObjectTracker.RegisterObject(this);
            }

            void OnDestroy()
            {
                ObjectTracker.UnregisterObject(this);
            }

            void OnPostRender()
            {
                StartDebugRender();

                // Handlers run after the debug material pass is set, which the immediate 3D
                // methods below rely on.
                if (DebugRenderEvent != null)
                {
                    DebugRenderEvent();
                }

                // 2D shapes go out after the handlers, so 2D calls made inside handlers are drawn
                // in this same frame.
                Draw2D();
            }

            void OnGUI()
            {
                DrawText();
            }

            public event DebugRenderDelegate DebugRenderEvent;

            /// <summary>
            /// defArrowSize is copied from the instance so the static arrow overloads can read it;
            /// it stays 0 until the first post-render.
            /// </summary>
            private static Material mat;
            private static float defArrowSize;

            // Call this in OnPostRender in order to draw debug things only
            private void StartDebugRender()
            {
                defArrowSize = defaultArrowSize;
                mat = debugMat;

                // Activates pass 0 of the debug material for all GL drawing that follows in this
                // callback.
                mat.SetPass(0);

                // Text queues are emptied here rather than after drawing, so every OnGUI call
                // until the next post-render draws the same text. Text queued before this call and
                // not yet shown is lost.
                listTextDescs.Clear();
                textLines.Clear();
            }

            private void Draw2D()
            {
                GL.PushMatrix();
                // LoadOrtho maps x and y from 0 to 1 across the viewport, so queued 2D coordinates
                // are viewport fractions.
                GL.LoadOrtho();

                GL.Begin(GL.LINES);
                // Lines
                foreach (Line2DDesc lineDesc in listLines2D)
                {
                    GL.Color(lineDesc.col);
                    GL.Vertex(lineDesc.p0);
                    GL.Vertex(lineDesc.p1);
                }
                GL.End();

                GL.Begin(GL.TRIANGLES);
                foreach (Tri2DDesc triDesc in listTris2D)
                {
                    GL.Color(triDesc.col);
                    GL.Vertex(triDesc.p0);
                    GL.Vertex(triDesc.p1);
                    GL.Vertex(triDesc.p2);
                }
                GL.End();

                // Cleared after drawing, so 2D shapes must be queued again every frame to stay
                // visible.
                listLines2D.Clear();
                listTris2D.Clear();

                GL.PopMatrix();
            }

            private void DrawText()
            {
                int numLines = textLines.Count;
                // With 42 lines per column, 100 lines give 100 / 42 + 1 = 3 columns holding 42, 42
                // and 16 lines. 150 lines still give 3 columns, so only the first 126 are shown.
                // Exactly 42 lines give 2 columns, the second one empty.
                int numColumns = Mathf.Min(numLines / maxLinesPerColumn + 1, 3);

                int lineIndex = 0;

                for (int col = 0; col < numColumns; col++)
                {
                    string text = "";
                    int maxLinesForThisColumn = Mathf.Min(numLines, (col + 1) * maxLinesPerColumn);

                    while (lineIndex < maxLinesForThisColumn)
                    {
                        text += textLines[lineIndex] + "\n";
                        lineIndex++;
                    }

                    // Screen width minus both margins, split evenly among the columns, even when a
                    // later column is empty.
                    float colSize = (Screen.width - 2 * HorizontalMargin) / numColumns;
                    float left = HorizontalMargin + colSize * col;

                    if (text.Length > 0)
                    {
                        // This changes the shared skin label style in place, and its text color is
                        // left white afterwards.
                        GUIStyle style = GUI.skin.label;
                        style.normal.textColor = Color.black;
                        // Drawing black one pixel down and right, then white on top, gives a
                        // shadow that keeps the text readable on light and dark backgrounds.
                        GUI.Label(new Rect(left + 1, VerticalMargin + 1, colSize, Screen.height - 2 * VerticalMargin), text, style);

                        style.normal.textColor = Color.white;
                        GUI.Label(new Rect(left, VerticalMargin, colSize, Screen.height - 2 * VerticalMargin), text, style);
                    }
                }

                // A fresh default style, so positioned labels ignore the skin and use only each
                // label's own color.
                GUIStyle style2D = new GUIStyle();
                foreach (TextDesc textDesc in listTextDescs)
                {
                    style2D.normal.textColor = textDesc.col;
                    GUI.Label(new Rect(textDesc.x, textDesc.y, TextDesc.width, TextDesc.height), textDesc.text, style2D);
                }
            }

            //
            // Drawing Methods
            //
            #region Dawing Methods

            // 3D Stuff
            public static void DrawLine(Vector3 p0, Vector3 p1, Color c)
            {
                // The 3D methods draw immediately and need an active material, so they belong in
                // DebugRenderEvent handlers or a similar render callback; they use whatever
                // matrices are current.
                GL.PushMatrix();

                GL.Begin(GL.LINES);
                GL.Color(c);
                GL.Vertex(p0);
                GL.Vertex(p1);
                GL.End();

                GL.PopMatrix();
            }

            public static void DrawTriangle(Vector3 p0, Vector3 p1, Vector3 p2, Color c)
            {
                GL.PushMatrix();

                GL.Begin(GL.TRIANGLES);
                GL.Color(c);
                GL.Vertex(p0);
                GL.Vertex(p1);
                GL.Vertex(p2);
                GL.End();

                GL.PopMatrix();
            }

            public static void DrawQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color c)
            {
                GL.PushMatrix();

                // Four separate segments outline the quad in perimeter order p0, p1, p2, p3.
                GL.Begin(GL.LINES);
                GL.Color(c);
                GL.Vertex(p0);
                GL.Vertex(p1);
                GL.Vertex(p1);
                GL.Vertex(p2);
                GL.Vertex(p2);
                GL.Vertex(p3);
                GL.Vertex(p3);
                GL.Vertex(p0);
                GL.End();

                GL.PopMatrix();
            }

            public static void FillQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color c)
            {
                GL.PushMatrix();

                // A triangle strip builds triangles (p0, p1, p2) and (p1, p2, p3), so a rectangle
                // must be given in zig-zag order, not in the perimeter order DrawQuad takes.
                GL.Begin(GL.TRIANGLE_STRIP);
                GL.Color(c);
                GL.Vertex(p0);
                GL.Vertex(p1);
                GL.Vertex(p2);
                GL.Vertex(p3);
                GL.End();

                GL.PopMatrix();
            }

            public static void DrawArrow(Vector3 orig, Vector3 dest, Color c)
            {
                DrawArrow(orig, dest, c, defArrowSize);
            }

            public static void DrawArrow(Vector3 orig, Vector3 dest, Color c, float arrowSize)
            {
                if (Vector3.SqrMagnitude(dest - orig) < Epsilon)
                {
                    return;
                }

                Vector3 arrowFwd = dest - orig;
                float arrowLength = arrowFwd.magnitude;
                // arrowFwd becomes unit length; the Epsilon check above rules out a zero length.
                arrowFwd *= 1.0f / arrowLength;

                Vector3 arrowRight;
                Vector3 arrowUp = new Vector3(0, 1, 0);

                // Check if the up vector is parallel to the direction of the arrow
                if (1.0f - Mathf.Abs(Vector3.Dot(arrowFwd, arrowUp)) > Epsilon)
                {
                    arrowRight = Vector3.Cross(arrowFwd, arrowUp);
                    arrowRight.Normalize();

                    arrowUp = Vector3.Cross(arrowFwd, arrowRight);
                    arrowUp.Normalize();
                }
                else
                {
                    arrowUp = new Vector3(0, 0, 1);
                    arrowRight = new Vector3(1, 0, 0);
                }

                // Arrow size
                float arrowSizeLength = arrowSize * arrowLength;
                // arrowSize is a fraction of the arrow's length: length 2 with size 0.2 gives a
                // head 0.4 long and 0.4 wide.
                float triHalfWidth = 0.5f * arrowSizeLength;

                // Arrow control points vectors
                Vector3 arrowCtrlPoints = dest - arrowSizeLength * arrowFwd;
                Vector3 p1 = arrowCtrlPoints - triHalfWidth * arrowUp;
                Vector3 p2 = arrowCtrlPoints + triHalfWidth * arrowUp;
                Vector3 p3 = arrowCtrlPoints - triHalfWidth * arrowRight;
                Vector3 p4 = arrowCtrlPoints + triHalfWidth * arrowRight;

                // Draw the geometry
                DrawLine(orig, dest, c);
                // The head is two triangles in perpendicular planes, so it stays visible from more
                // view directions than a single triangle would.
                DrawTriangle(p1, p2, dest, c);
                DrawTriangle(p3, p4, dest, c);
            }

            public static void DrawCircle(Vector3 center, Vector3 normal, float radius, Color c)
            {
                DrawCircle(center, normal, radius, c, NumStepsForCircle);
            }

            public static void DrawCircle(Vector3 center, Vector3 normal, float radius, Color c, int numSteps)
            {
                Vector3 right;

                // Get any vector whose dot product with normal is less than 1: x unless the
                // normal lies along x
                if (Mathf.Abs(normal.y) > 1e-5 || Mathf.Abs(normal.z) > 1e-5)
                {
                    right = new Vector3(1, 0, 0);
                }
                else
                {
                    right = new Vector3(0, 1, 0);
                }

                // Crossing twice gives right and fwd perpendicular to the normal and to each
                // other, whatever the normal's length.
                Vector3 fwd = Vector3.Cross(normal, right).normalized;
                right = Vector3.Cross(normal, fwd).normalized;

                float cAngle = 0.0f;
                float deltaAngle = 2 * Mathf.PI / numSteps;

                // The first point is at angle 0. After numSteps steps the angle reaches 2π, so the
                // last segment closes back on the first point; with 12 steps each segment spans 30
                // degrees.
                Vector3 prevPos = center + radius * right;

                for (int i = 0; i < numSteps; i++)
                {
                    cAngle += deltaAngle;

                    float cA = radius * Mathf.Cos(cAngle);
                    float cB = radius * Mathf.Sin(cAngle);

                    Vector3 newPos = center + cA * right + cB * fwd;
                    DrawLine(prevPos, newPos, c);

                    prevPos = newPos;
                }
            }

            // 2D stuff
            public static void DrawLine2D(Vector2 p0, Vector2 p1, Color col)
            {
                // Only queued; the line is drawn in the next Draw2D, in viewport fractions with a
                // bottom-left origin.
                listLines2D.Add(new Line2DDesc(p0, p1, col));
            }

            public static void DrawQuad2D(float left, float top, float right, float bottom, Color c)
            {
                DrawQuad2D(new Vector2(left, top), new Vector2(right, bottom), c);
            }

            public static void DrawQuad2D(Vector2 topLeft, Vector2 botRight, Color c)
            {
                Vector2 p0 = topLeft;
                // Expands two opposite corners into four corners in perimeter order.
                Vector2 p1 = new Vector2(botRight.x, topLeft.y);
                Vector2 p2 = botRight;
                Vector2 p3 = new Vector2(topLeft.x, botRight.y);
                DrawQuad2D(p0, p1, p2, p3, c);
            }

            public static void DrawQuad2D(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color c)
            {
                DrawLine2D(p0, p1, c);
                DrawLine2D(p1, p2, c);
                DrawLine2D(p2, p3, c);
                DrawLine2D(p3, p0, c);
            }

            public static void DrawCircle2D(Vector2 center, float radius, Color c)
            {
                DrawEllipse2D(center, radius, radius, c, NumStepsForCircle);
            }

            public static void DrawCircle2D(Vector2 center, float radius, Color c, int steps)
            {
                DrawEllipse2D(center, radius, radius, c, steps);
            }

            public static void DrawEllipse2D(Vector2 center, float radiusX, float radiusY, Color c)
            {
                DrawEllipse2D(center, radiusX, radiusY, c, NumStepsForCircle);
            }

            public static void DrawEllipse2D(Vector2 center, float radiusX, float radiusY, Color c, int steps)
            {
                float deltaAngle = 2 * Mathf.PI / steps;
                // Viewport fractions stretch with the screen, so x is scaled by height over width.
                // A radius of 0.1 on 1920×1080 becomes 0.05625 in x, or 108 pixels, which matches
                // 0.1 × 1080 = 108 pixels in y.
                float screenRatio = ((float)Screen.height)/Screen.width;
                radiusX *= screenRatio;

                float cAngle = 0.0f;                
                float cA = radiusX * Mathf.Cos(cAngle);
                float cB = radiusY * Mathf.Sin(cAngle);

                Vector2 prevPos = new Vector2(center.x + cA, center.y + cB);

                for (int i = 0; i < steps; i++)
                {
                    cAngle += deltaAngle;

                    cA = radiusX * Mathf.Cos(cAngle);
                    cB = radiusY * Mathf.Sin(cAngle);

                    Vector2 newPos = new Vector2(center.x + cA, center.y + cB);
                    DrawLine2D(prevPos, newPos, c);

                    prevPos = newPos;
                }
            }

            public static void FillTri2D(Vector2 p0, Vector2 p1, Vector2 p2, Color col)
            {
                listTris2D.Add(new Tri2DDesc(p0, p1, p2, col));
            }

            public static void FillQuad2D(float left, float top, float right, float bottom, Color col)
            {
                FillQuad2D(new Vector2(left, top), new Vector2(right, bottom), col);
            }

            public static void FillQuad2D(Vector2 topLeft, Vector2 botRight, Color col)
            {
                Vector2 p0 = topLeft;
                Vector2 p1 = new Vector2(botRight.x, topLeft.y);
                Vector2 p2 = botRight;
                Vector2 p3 = new Vector2(topLeft.x, botRight.y);
                FillQuad2D(p0, p1, p2, p3, col);
            }

            public static void FillQuad2D(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, Color col)
            {
                // Triangles (p0, p1, p2) and (p0, p2, p3) cover a convex quad given in perimeter
                // order.
                FillTri2D(p0, p1, p2, col);
                FillTri2D(p0, p2, p3, col);
            }

            public static void DrawArrow2D(Vector2 start, Vector2 end, Color col)
            {
                DrawArrow2D(start, end, col, defArrowSize);
            }

            public static void DrawArrow2D(Vector2 start, Vector2 end, Color col, float arrowSize)
            {
                Vector2 dir = end - start;

                if (dir.sqrMagnitude < Epsilon)
                {
                    return;
                }

                // dir turned a quarter turn clockwise, with the arrow's length; it is then scaled
                // to a quarter of the head length on each side.
                Vector2 right = new Vector2(dir.y, -dir.x);
                right *= 0.25f * arrowSize;
                dir *= arrowSize;

                Vector2 p0 = end;
                // For start (0.1, 0.1), end (0.5, 0.1) and size 0.2, dir becomes (0.08, 0) and
                // right (0, -0.02), so the head corners are (0.42, 0.08) and (0.42, 0.12).
                Vector2 p1 = end - dir + right;
                Vector2 p2 = end - dir - right;

                DrawLine2D(start, end, col);
                FillTri2D(p0, p1, p2, col);
            }

            public static void DrawVerticalFillingBar(Vector2 topLeft, Vector2 botRight, float fraction, Color col)
            {
                // The outline always covers the full bar rectangle in white; only the fill uses
                // col.
                DrawQuad2D(topLeft, botRight, Color.white);

                float width = botRight.x - topLeft.x;
                topLeft.x += BarMargin * width;
                botRight.x -= BarMargin * width;

                // Moves the fill's top between the bottom (fraction 0) and the top (fraction 1).
                // With top 0.8, bottom 0.2 and fraction 0.25 it is 0.75 × 0.2 + 0.25 × 0.8 = 0.35;
                // fraction is not clamped.
                topLeft.y = (1 - fraction) * botRight.y + fraction * topLeft.y;
                FillQuad2D(topLeft, botRight, col);
            }

            public static void DrawVerticalFillingBar(Vector2 topLeft, Vector2 botRight, float fraction, Color col, string name)
            {
                DrawVerticalFillingBar(topLeft, botRight, fraction, col);
                // Vector2 is passed by value, so this is the bar's unshifted left edge and bottom.
                // The label's top-left corner sits there, so the text hangs below the bar.
                DrawText(name, new Vector2(topLeft.x, botRight.y));
            }

            public static void DrawTextLine(string line)
            {
                // Lines stack top to bottom in the column layout built by DrawText.
                textLines.Add(line);
            }

            public static void DrawText(string text, float x, float y)
            {
                // The position is in 0 to 1 viewport fractions, converted to pixels when queued,
                // using the current screen size.
                listTextDescs.Add(new TextDesc(new Vector2(x, y), text, Color.white));
            }

            public static void DrawText(string text, Vector2 pos)
            {
                listTextDescs.Add(new TextDesc(pos, text, Color.white));
            }

            public static void DrawText(string text, float x, float y, Color c)
            {
                listTextDescs.Add(new TextDesc(new Vector2(x, y), text, c));
            }

            public static void DrawText(string text, Vector2 pos, Color c)
            {
                listTextDescs.Add(new TextDesc(pos, text, c));
            }
            #endregion
        }
    }
}

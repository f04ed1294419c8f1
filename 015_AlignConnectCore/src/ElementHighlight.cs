/*
 * Recolors one element in the active view through a per-element graphic override, each change in
 * its own transaction. Apply reads the element's current overrides, writes a copy with
 * selection-colored lines and surface, and returns an instance that holds the view, the id and
 * those earlier overrides. Restore later writes the held overrides back.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Temporary highlight of one element in the active view in the Revit selection color,
    // with the previous per-element graphic overrides put back verbatim afterwards.
    internal sealed class ElementHighlight
    {
        /// <summary>
        /// Surface transparency used when the selection is set to be semitransparent; otherwise the
        /// override uses 0.
        /// </summary>
        private const int SemitransparentPercent = 50;

        private readonly global::Autodesk.Revit.DB.View _view;
        private readonly global::Autodesk.Revit.DB.ElementId _elementId;
        /// <summary>
        /// Overrides read before the highlight; Restore writes these back as they are, replacing
        /// any override set on the element in between.
        /// </summary>
        private readonly OverrideGraphicSettings _original;

        private ElementHighlight(global::Autodesk.Revit.DB.View view, global::Autodesk.Revit.DB.ElementId elementId, OverrideGraphicSettings original)
        {
            _view = view;
            _elementId = elementId;
            _original = original;
        }

        // null when the active view cannot take graphic overrides (e.g. a sheet).
        public static ElementHighlight Apply(global::Autodesk.Revit.DB.Document doc, global::Autodesk.Revit.DB.ElementId elementId)
        {
            global::Autodesk.Revit.DB.View view = doc.ActiveView;
            if (view == null || !view.AreGraphicsOverridesAllowed())
                return null;

            try
            {
                // Read before the transaction so Restore has the pre-highlight state; the copy
                // below also starts from it, so only colors, fill and transparency change.
                OverrideGraphicSettings original = view.GetElementOverrides(elementId);

                using (Transaction tx = new Transaction(doc, AlignConnect.Strings.T("tx.unify")))
                {
                    tx.Start();
                    global::Autodesk.Revit.DB.Color color = SelectionColor();
                    // A separate settings object keeps original unchanged for Restore.
                    OverrideGraphicSettings settings = new OverrideGraphicSettings(original);
                    settings.SetProjectionLineColor(color);
                    settings.SetSurfaceForegroundPatternColor(color);

                    // Solid fill makes the colored surface actually paint.
                    FillPatternElement solidFill = new FilteredElementCollector(doc)
                        .OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>()
                        .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);
                    // When the document has no solid fill pattern, only the colors are set and the
                    // surface pattern stays as it was.
                    if (solidFill != null)
                    {
                        settings.SetSurfaceForegroundPatternId(solidFill.Id);
                        settings.SetSurfaceForegroundPatternVisible(true);
                    }

                    settings.SetSurfaceTransparency(SelectionSemitransparent() ? SemitransparentPercent : 0);
                    view.SetElementOverrides(elementId, settings);
                    // Without a committed change there is nothing to undo, so no instance is
                    // returned.
                    if (tx.Commit() != TransactionStatus.Committed)
                        return null;
                }

                return new ElementHighlight(view, elementId, original);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // A Revit API error ends the same way as a view that takes no overrides: null, and
                // no highlight to restore.
                return null;
            }
        }

        // The Revit selection color from the color options; a default blue when it is
        // unavailable.
        private static global::Autodesk.Revit.DB.Color SelectionColor()
        {
            try
            {
                global::Autodesk.Revit.DB.Color color = ColorOptions.GetColorOptions().SelectionColor;
                if (color != null && color.IsValid)
                    return new global::Autodesk.Revit.DB.Color(color.Red, color.Green, color.Blue);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }

            // Used when the color options cannot be read or hold no valid selection color.
            return new global::Autodesk.Revit.DB.Color(0x00, 0x3B, 0xBD);
        }

        private static bool SelectionSemitransparent()
        {
            try
            {
                return ColorOptions.GetColorOptions().SelectionSemitransparent;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // When the options cannot be read, the surface is drawn at 50 percent
                // transparency.
                return true;
            }
        }

        public void Restore(global::Autodesk.Revit.DB.Document doc)
        {
            // Once the view is no longer a valid object, no transaction is opened and nothing is
            // written.
            if (!_view.IsValidObject)
                return;

            using (Transaction tx = new Transaction(doc, AlignConnect.Strings.T("tx.unify")))
            {
                tx.Start();
                _view.SetElementOverrides(_elementId, _original);
                tx.Commit();
            }
        }
    }
}

/*
 * A fast line series that carries an init-only Guid identifying it.
 */
using System;
using SciChart.Charting.Visuals.RenderableSeries;

namespace LorbeLix.Widgets.Charting;

public class IdentifiedLineRenderableSeries: FastLineRenderableSeries
{
    public Guid Id { get; init; }
}

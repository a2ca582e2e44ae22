/*
 * Shared base for print routers. It holds a default routing method that throws until overridden, a
 * check that every foldout page is among the pages to print, and a per-run cache of imposition
 * modes keyed by paper id and print type. StartRun clears that cache so a new run reads settings
 * afresh.
 */
using rallezo.Models;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing.PrintRouters;

public class BasePrintRouter : IPrintRouter
{
	public virtual Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		throw new rallezo.Services.Exceptions.NotImplementedServiceException();
	}

	public void StartRun() => _impositionModes.Clear();

	/// <summary>
	/// Returns true for an empty foldout list; a duplicate foldout number just passes the check
	/// twice.
	/// </summary>
	public bool FoldoutsOK(Queue<RenderablePageModel> pagesToRender, List<int> foldouts)
	{
		foreach (var foldout in foldouts)
		{
			if (!pagesToRender.Select(page => page.PageNumber).Contains(foldout))
			{
				return false;
			}
		}
		return true;
	}

	private readonly Dictionary<(Guid PaperId, PrintType PrintType), ImpositionMode> _impositionModes = [];

	protected async Task<ImpositionMode> GetImpositionModeAsync(IPrintService printService, IPaper paper, PrintType printType)
	{
		if (!_impositionModes.TryGetValue((paper.Id, printType), out var mode))
		{
			mode = (await printService.GetSinglePrinterModeSettings(paper, printType)).ImpositionMode;
			_impositionModes[(paper.Id, printType)] = mode;
		}
		return mode;
	}
}

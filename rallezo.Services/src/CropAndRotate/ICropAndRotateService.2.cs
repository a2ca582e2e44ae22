/*
 * Contract for rotating, cropping, uncropping and deskewing the pages of part files. Each
 * operation has two forms: an asynchronous batch form that takes several files and a progress
 * sink, and a single-file form. Which pages are affected is set by a Pages value and a page index
 * that defaults to 0.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.CropAndRotate;

public interface ICropAndRotateService
{
    /// <summary>
    /// Rotation defaults to clockwise; operationsCount and progressIncrement are extra inputs the
    /// batch form takes for its progress reporting.
    /// </summary>
    Task Rotate(
        IProgress<ProgressReportModel>? progress,
        IEnumerable<IFile> files,
        Pages pagesType,
        int pageIndex = 0,
        bool clockWise = true,
        int? operationsCount = null,
        int progressIncrement = 0);
    void Rotate(IFile fileModel, Pages pagesType, int pageIndex = 0, bool clockWise = true);

    /// <summary>
    /// The crop rectangle is passed together with a render width and height, in the same units of
    /// double.
    /// </summary>
    Task Crop(IProgress<ProgressReportModel>? progress,
        IEnumerable<IFile> files,
        double left,
        double top,
        double width,
        double height,
        double renderWidth,
        double renderHeight,
        Pages pagesType,
        int pageIndex = 0);
    void Crop(IFile file, double left, double top, double width, double height, double renderWidth, double renderHeight, Pages pagesType,
        int pageIndex = 0);

    Task UnCrop(IProgress<ProgressReportModel>? progress,
        IEnumerable<IFile> files,
        Pages pagesType,
        int pageIndex = 0);
    void UnCrop(IFile file, Pages pagesType, int pageIndex = 0);

    Task Deskew(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0);

    /// <summary>
    /// Unlike the other operations, Deskew requires a progress sink, and its single-file form also
    /// takes the ProgressReportModel to report against.
    /// </summary>
    Task Deskew(IProgress<ProgressReportModel> progress, ProgressReportModel report, IFile file, Pages pagesType, int pageIndex = 0);
}

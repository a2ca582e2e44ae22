/*
 * Declares the page operations run on part files: rotate, crop, un-crop and deskew. Each operation
 * comes as two overloads. One is an asynchronous form over a set of files that reports
 * ProgressReportModel values through an IProgress; the other works on a single IFile. Every
 * overload picks its pages the same way, with a Pages value and an optional zero-based page index
 * that defaults to 0. The batch Rotate alone also takes an optional operations count and a
 * progress increment, which the other batch methods do not accept.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.CropAndRotate
{
    /// <summary>
    /// Each batch method takes the whole file set and one progress sink, while its single-file
    /// overload takes one IFile, so a signature change has to be kept in step across both. Crop
    /// takes six doubles in a fixed order: left, top, width and height, then renderWidth and
    /// renderHeight. Swapped arguments therefore still compile and must be checked by name.
    /// Defaults give clockwise rotation, page index 0, no operations count and a progress increment
    /// of 0. Only Deskew has an asynchronous single-file form, and it takes a ProgressReportModel
    /// alongside the progress sink.
    /// </summary>
    public interface ICropAndRotateService
    {
        /// <summary>
        /// Rotates all the pages of the passed in files and renders to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="files"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <param name="clockWise"></param>
        /// <param name="operationsCount"></param>
        /// <param name="progressIncrement"></param>
        /// <returns></returns>
        Task Rotate(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files,
            Pages pagesType, int pageIndex = 0, bool clockWise = true, int? operationsCount = null, int progressIncrement = 0);

        /// <summary>
        /// Rotates all the pages of the passed in files and renders to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// </summary>
        /// <param name="fileModel"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <param name="clockWise"></param>
        void Rotate(IFile fileModel, Pages pagesType, int pageIndex = 0, bool clockWise = true);

        /// <summary>
        /// Crops the original image of all the passed in files and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="files"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="renderWidth"></param>
        /// <param name="renderHeight"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        Task Crop(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files,
            double left, double top, double width, double height, double renderWidth, double renderHeight,
            Pages pagesType, int pageIndex = 0);

        /// <summary>
        /// Crops the original image of the passed in file and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="renderWidth"></param>
        /// <param name="renderHeight"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        void Crop(IFile file, double left, double top, double width, double height, double renderWidth, double renderHeight,
            Pages pagesType, int pageIndex = 0);

        /// <summary>
        /// Un-crops the original image of all the passed in files and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="files"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        Task UnCrop(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files,
            Pages pagesType, int pageIndex = 0);

        /// <summary>
        /// Un-crops the original image of the passed in file and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        void UnCrop(IFile file, Pages pagesType, int pageIndex = 0);

        /// <summary>
        /// Deskews the original image of all the passed in files and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="files"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        Task Deskew(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0);

        /// <summary>
        /// Deskews the original image of all the passed in file and renders the result to a new pdf. The result is saved (and kept in sync) against the existing file path.
        /// Pages index is 0-based for all other pages and can be specified.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="report"></param>
        /// <param name="file"></param>
        /// <param name="pagesType"></param>
        /// <param name="pageIndex"></param>
        /// <returns>A list of 0-based page index values that were auto-skewed</returns>
        Task<List<int>> Deskew(IProgress<ProgressReportModel> progress, ProgressReportModel report, IFile file, Pages pagesType, int pageIndex = 0);
    }
}

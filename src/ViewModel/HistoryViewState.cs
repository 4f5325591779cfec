/*
 * Filters a list of measurements by search text and pages the result into PagedMeasurements.
 * Refresh does the work; the GoTo methods only move the page number, so the shown page changes
 * only when Refresh runs again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace 光泽度Pro.ViewModel
{
    public sealed class HistoryViewState
    {
        private int _currentPage = 1;
        private int _pageSize = 100;
        private int _totalItems;

        public string SearchText { get; set; } = "";

        public ObservableCollection<MeasurementItem> PagedMeasurements { get; } = new();

        public int CurrentPage => _currentPage;

        public int PageSize
        {
            get => _pageSize;
            // Held at 1 or more, which keeps the page-count division from dividing by zero.
            set => _pageSize = Math.Max(1, value);
        }

        public int TotalItems => _totalItems;

        /// <summary>
        /// Ceiling of items over page size: 250 items at 100 per page gives 3 pages, and no items
        /// gives 0.
        /// </summary>
        public int TotalPages => _totalItems == 0
            ? 0
            : (int)Math.Ceiling((double)_totalItems / _pageSize);

        public bool CanGoPreviousPage => TotalPages > 0 && _currentPage > 1;

        public bool CanGoNextPage => TotalPages > 0 && _currentPage < TotalPages;

        public void Refresh(IEnumerable<MeasurementItem> source, bool resetToFirstPage = false)
        {
            if (resetToFirstPage)
            {
                _currentPage = 1;
            }

            // Whitespace-only search text counts as no filter. Other text is trimmed and matched
            // case-insensitively as a substring of name, timestamp, type or status.
            var query = SearchText.Trim();
            var filtered = string.IsNullOrWhiteSpace(query)
                ? source.ToList()
                : source.Where(measurement => MatchesHistorySearch(measurement, query)).ToList();
            _totalItems = filtered.Count;

            var totalPages = TotalPages;
            // Clamps a stale page into range: with 3 pages, page 5 becomes 3; with no matches the
            // page becomes 0 and the list is left empty.
            _currentPage = totalPages == 0 ? 0 : Math.Clamp(_currentPage, 1, totalPages);

            PagedMeasurements.Clear();
            if (_currentPage <= 0)
            {
                return;
            }

            // On page 3 of 250 items this skips 200 and takes the last 50.
            foreach (var measurement in filtered
                .Skip((_currentPage - 1) * _pageSize)
                .Take(_pageSize))
            {
                PagedMeasurements.Add(measurement);
            }
        }

        public void GoToFirstPage()
        {
            _currentPage = 1;
        }

        public void GoToPreviousPage()
        {
            _currentPage = Math.Max(1, _currentPage - 1);
        }

        public void GoToNextPage()
        {
            // With zero pages this moves to 0, which Refresh keeps as an empty view.
            _currentPage = Math.Min(TotalPages, _currentPage + 1);
        }

        public void GoToLastPage()
        {
            _currentPage = TotalPages;
        }

        private static bool MatchesHistorySearch(MeasurementItem measurement, string query)
        {
            return ContainsHistoryText(measurement.Name, query)
                || ContainsHistoryText(measurement.Timestamp, query)
                || ContainsHistoryText(measurement.Type, query)
                || ContainsHistoryText(measurement.Status, query);
        }

        private static bool ContainsHistoryText(string? value, string query)
        {
            return !string.IsNullOrEmpty(value)
                && value.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Renders the protocol screen of a multi-event tournament into Body. RenderProtocol reads
 * categories, disciplines, participants and places from the store, then fixes the state in
 * _categoryFilter and _protocolPanel. It builds a header card with info chips and two pickers, and
 * adds one of three bodies: individual overall, team overall, or a single discipline with optional
 * bracket controls. The pickers change those fields and call Render() to rebuild the screen.
 * DisciplineTable draws one grid per category with editable result boxes; each box saves its row
 * through SaveAttempts when it loses focus, unless _rendering is set.
 */
using System.Windows;
using System.Windows.Controls;
using BelriBex.Core;

namespace BelriBex;

public partial class NationalMultiView : UserControl
{
    /// <summary>
    /// _protocolPanel holds "", one of the two sentinels "__INDIVIDUAL__" / "__TEAM__", or a
    /// discipline Id. The state is corrected before any UI is built, so the pickers and branches
    /// below always see values that exist in the current data.
    /// </summary>
    private void RenderProtocol()
    {
        TournamentStore store = _store;
        Tournament tournament = _tournament;
        IReadOnlyList<NmCategory> categories = store.NmCategories(tournament.Id);
        IReadOnlyList<NmDiscipline> allDisciplines = store.NmDisciplines(tournament.Id);
        IReadOnlyList<NmParticipant> people = store.NmParticipants(tournament.Id);
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> placeByPerson = store.NmPlacesByDiscipline(tournament.Id);
        // A filter that matches no category Id resets to "" (all categories). With an empty
        // category list, All is true, so any filter is cleared.
        if (categories.All((NmCategory item) => item.Id != _categoryFilter))
        {
            _categoryFilter = "";
        }

        // With a category chosen, only the disciplines that AllowedDisciplines returns for it are
        // offered. Otherwise the full catalog is used.
        IReadOnlyList<NmDiscipline> disciplines = ((_categoryFilter == "") ? allDisciplines : AllowedDisciplines(_categoryFilter));
        // The two overall sentinels survive a category change. A discipline panel that is no
        // longer visible falls back to the first visible discipline, or to "" when the list is
        // empty.
        if (_protocolPanel != "" && _protocolPanel != "__INDIVIDUAL__" && _protocolPanel != "__TEAM__")
        {
            if (disciplines.All((NmDiscipline item) => item.Id != _protocolPanel))
            {
                NmDiscipline? first = disciplines.FirstOrDefault();
                _protocolPanel = ((first != null) ? first.Id : "");
            }
        }

        // An empty panel defaults to the first discipline. If there are no disciplines it stays
        // "", which leads to the "no discipline" message further down.
        if (_protocolPanel == "" && disciplines.Count > 0)
        {
            _protocolPanel = disciplines[0].Id;
        }

        StackPanel header = new StackPanel();
        WrapPanel chips = new WrapPanel();
        chips.Children.Add(MasWrestlingChrome.Chip("Соревнование:", tournament.Name));
        chips.Children.Add(MasWrestlingChrome.Chip("Дата:", tournament.Date.ToString("dd.MM.yyyy")));
        chips.Children.Add(MasWrestlingChrome.Chip("Формат:", TournamentLabels.Format(tournament.Sport, tournament.Format)));
        string kindLabel;
        if (_protocolPanel == "__INDIVIDUAL__")
        {
            kindLabel = "Личный зачёт";
        }
        else if (_protocolPanel == "__TEAM__")
        {
            kindLabel = "Командный зачёт";
        }
        else
        {
            // A panel Id not found among the visible disciplines shows "—" in the chip.
            NmDiscipline? current = disciplines.FirstOrDefault((NmDiscipline item) => item.Id == _protocolPanel);
            kindLabel = ((current != null) ? current.Name : null) ?? "—";
        }

        chips.Children.Add(MasWrestlingChrome.Chip("Вид:", kindLabel));
        header.Children.Add(chips);
        WrapPanel pickers = new WrapPanel
        {
            Margin = new Thickness(0.0, 12.0, 0.0, 4.0)
        };
        pickers.Children.Add(new TextBlock
        {
            Text = "Вид программы",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#64748B"),
            Margin = new Thickness(0.0, 0.0, 8.0, 8.0)
        });
        // Each item's Tag carries the panel value that is compared with _protocolPanel.
        // Disciplines come first, then the two overall entries, so the list always has at least
        // two items.
        ComboBox discPick = new ComboBox
        {
            MinHeight = 36.0,
            MinWidth = 240.0,
            Margin = new Thickness(0.0, 0.0, 20.0, 8.0)
        };
        foreach (NmDiscipline discipline in disciplines)
        {
            discPick.Items.Add(new ComboBoxItem
            {
                Content = discipline.Name,
                Tag = discipline.Id
            });
        }

        discPick.Items.Add(new ComboBoxItem
        {
            Content = "Личный зачёт",
            Tag = "__INDIVIDUAL__"
        });
        discPick.Items.Add(new ComboBoxItem
        {
            Content = "Командный зачёт",
            Tag = "__TEAM__"
        });
        // The item whose Tag equals _protocolPanel is selected. With no match (for example an
        // empty panel and no disciplines), index 0 is chosen, which is a discipline or the
        // individual overall entry. The index is set before the handler is attached, so this
        // initial selection does not trigger a re-render.
        int selectedIndex = -1;
        for (int i = 0; i < discPick.Items.Count; i++)
        {
            if (discPick.Items[i] is ComboBoxItem option && option.Tag is string tag && tag == _protocolPanel)
            {
                selectedIndex = i;
                break;
            }
        }

        discPick.SelectedIndex = ((selectedIndex >= 0) ? selectedIndex : ((discPick.Items.Count > 0) ? 0 : (-1)));
        // Changes are ignored while _rendering is set, and when the selected value equals the
        // current panel. Moving to a discipline resets _sortKey to "default", while the overall
        // views keep the current sort key.
        discPick.SelectionChanged += delegate
        {
            if (!_rendering && discPick.SelectedItem is ComboBoxItem selected)
            {
                string panel = selected.Tag as string ?? "";
                if (!(panel == _protocolPanel))
                {
                    _protocolPanel = panel;
                    string current = _protocolPanel;
                    if (!(current == "__INDIVIDUAL__") && !(current == "__TEAM__"))
                    {
                        _sortKey = "default";
                    }

                    Render();
                }
            }
        };
        pickers.Children.Add(discPick);
        pickers.Children.Add(new TextBlock
        {
            Text = "Категория",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#64748B"),
            Margin = new Thickness(0.0, 0.0, 8.0, 8.0)
        });
        ComboBox catPick = new ComboBox
        {
            MinHeight = 36.0,
            MinWidth = 260.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
        };
        catPick.Items.Add(new ComboBoxItem
        {
            Content = "Все категории",
            Tag = ""
        });
        foreach (NmCategory category in categories)
        {
            catPick.Items.Add(new ComboBoxItem
            {
                Content = category.Name,
                Tag = category.Id
            });
        }

        // Item 0 is "all categories", so the category at list index k sits at item k+1. Example: a
        // filter matching the third category (index 2) selects item 3. An unknown Id gives
        // FindIndex -1, +1 = 0, which selects "all".
        catPick.SelectedIndex = ((!string.IsNullOrEmpty(_categoryFilter)) ? Math.Max(0, categories.ToList().FindIndex((NmCategory item) => item.Id == _categoryFilter) + 1) : 0);
        catPick.SelectionChanged += delegate
        {
            if (!_rendering && catPick.SelectedItem is ComboBoxItem selected)
            {
                string category = selected.Tag as string ?? "";
                if (!(category == _categoryFilter))
                {
                    _categoryFilter = category;
                    Render();
                }
            }
        };
        pickers.Children.Add(catPick);
        header.Children.Add(pickers);
        // Individual overall: athletes are narrowed to the chosen category. The discipline columns
        // use the full catalog when there is no filter and the allowed list otherwise.
        if (_protocolPanel == "__INDIVIDUAL__")
        {
            Body.Children.Add(Card("Протокол", header, null));
            IReadOnlyList<NmOverallAthlete> athletes = store.NmIndividualOverall(tournament.Id);
            if (_categoryFilter != "")
            {
                athletes = athletes.Where((NmOverallAthlete item) => item.CategoryId == _categoryFilter).ToList();
            }

            IReadOnlyList<NmDiscipline> athleteDisciplines = ((_categoryFilter == "") ? allDisciplines : disciplines);
            Body.Children.Add(Card("Личный зачёт", OverallAthletes(athletes, athleteDisciplines), null));
        }
        else if (_protocolPanel == "__TEAM__")
        {
            Body.Children.Add(Card("Протокол", header, null));
            // Team overall: rows are filtered by category Id in the same way.
            IReadOnlyList<NmOverallTeam> teams = store.NmTeamOverall(tournament.Id);
            if (_categoryFilter != "")
            {
                teams = teams.Where((NmOverallTeam item) => item.CategoryId == _categoryFilter).ToList();
            }

            Body.Children.Add(Card("Командный зачёт", OverallTeams(teams), null));
        }
        else
        {
            // The panel Id is looked up first among the visible disciplines, then in the whole
            // catalog. It is null when nothing matches, and the message then says whether the
            // catalog is empty or the category simply has no disciplines.
            NmDiscipline discipline = disciplines.FirstOrDefault((NmDiscipline item) => item.Id == _protocolPanel) ?? allDisciplines.FirstOrDefault((NmDiscipline item) => item.Id == _protocolPanel);
            if (discipline == null)
            {
                Body.Children.Add(Card("Протокол", header, null));
                Body.Children.Add(Muted((allDisciplines.Count == 0) ? "Добавьте виды в каталоге." : "Для выбранной категории нет доступных видов."));
            }
            else
            {
                // Brackets are stored per tournament, discipline and category, so bracket controls
                // appear only for place-scored disciplines with a category selected. Otherwise
                // placeMode stays "manual".
                bool isPlace = discipline.ScoreMode == "place";
                MasBracketView bracket = null;
                string placeMode = "manual";
                if (isPlace)
                {
                    // This chip is added to the panel already placed in the header, so it shows up
                    // next to the "Вид" chip.
                    chips.Children.Add(MasWrestlingChrome.Chip("Места:", (_categoryFilter == "") ? "вручную или по сетке (выберите категорию)" : "схватки: до двух поражений или круг"));
                    if (_categoryFilter != "")
                    {
                        bracket = store.NmBracket(tournament.Id, discipline.Id, _categoryFilter);
                        placeMode = NmPlaceMode(bracket, discipline.Id, _categoryFilter);
                        header.Children.Add(new TextBlock
                        {
                            Text = "Система схваток",
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0.0, 8.0, 0.0, 6.0)
                        });
                        string boutSystem = store.NmBoutSystem(tournament.Id);
                        // A saved bracket's own system takes precedence over the tournament-wide
                        // setting. Any value other than "round_robin" marks the double-elimination
                        // choice as selected.
                        string shownSystem = bracket?.System ?? boutSystem;
                        header.Children.Add(NmSystemChoice("До двух поражений, группы А и В", shownSystem != "round_robin", "double_ab"));
                        header.Children.Add(NmSystemChoice("Круговая — каждый с каждым, место по числу побед", shownSystem == "round_robin", "round_robin"));
                        // The warning appears when the saved bracket was built with a different
                        // system than the one currently set for the tournament. Otherwise a note
                        // explains that a rebuild is needed to apply a change.
                        if (bracket != null && !string.Equals(bracket.System, boutSystem, StringComparison.Ordinal))
                        {
                            header.Children.Add(MasWrestlingChrome.Warn("Выбрана другая система схваток. Нажмите «Перестроить», чтобы пересобрать сетку под новый формат."));
                        }
                        else
                        {
                            header.Children.Add(new TextBlock
                            {
                                Text = "Уже построенная сетка сменится только после «Перестроить».",
                                Foreground = Brush("#64748B"),
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
                            });
                        }

                        WrapPanel modeRow = new WrapPanel
                        {
                            Margin = new Thickness(0.0, 8.0, 0.0, 4.0)
                        };
                        modeRow.Children.Add(new TextBlock
                        {
                            Text = "Места в этом виде:",
                            FontWeight = FontWeights.Bold,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0.0, 0.0, 8.0, 8.0)
                        });
                        // The first callback switches this discipline to manual places, the second
                        // to bracket places. The highlighted side follows placeMode.
                        modeRow.Children.Add(MasWrestlingChrome.Segment("Вручную", "Сетка схваток", placeMode == "manual", delegate
                        {
                            SetNmMode(discipline.Id, bracket: false);
                        }, delegate
                        {
                            SetNmMode(discipline.Id, bracket: true);
                        }));
                        // Clearing is offered only when a bracket exists and the tournament is not
                        // archived. The current placeMode is passed along to ClearNmBracket.
                        if (bracket != null && !_archived)
                        {
                            modeRow.Children.Add(Action("Очистить сетку", delegate
                            {
                                ClearNmBracket(discipline.Id, placeMode);
                            }, false, true, false, new Thickness(8.0, 0.0, 0.0, 0.0)));
                        }

                        header.Children.Add(modeRow);
                        // The hint depends on two things, bracket or manual mode and whether a
                        // bracket exists, which gives four combinations.
                        header.Children.Add(new TextBlock
                        {
                            Text = ((placeMode == "bracket") ? ((bracket == null) ? "Постройте сетку — места заполнятся по результатам схваток." : "Места заполняются по результатам схваток, ручной ввод закрыт.") : ((bracket == null) ? "Места вводятся в таблице ниже." : "Места вводятся в таблице ниже. Сетка с результатами сохранена — её можно вернуть.")),
                            Foreground = Brush("#64748B"),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
                        });
                    }
                    else
                    {
                        header.Children.Add(new TextBlock
                        {
                            Text = "Выберите категорию, чтобы переключить «Места в этом виде» на сетку схваток — места заполнятся автоматически.",
                            Foreground = Brush("#64748B"),
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
                        });
                    }
                }

                // The header card is added only after all chips and controls have been appended,
                // so it is complete when it is placed in Body.
                Body.Children.Add(Card("Протокол", header, null));
                // places maps participant Id to place for this discipline. A discipline with no
                // entry gets an empty map, so every lookup in the table then yields 0.
                placeByPerson.TryGetValue(discipline.Id, out var places);
                if (places == null)
                {
                    places = new Dictionary<string, int>();
                }

                // Rows are the participants entered in this discipline, narrowed to the chosen
                // category when a filter is set.
                List<NmParticipant> rows = people.Where((NmParticipant person) => person.DisciplineId == discipline.Id).ToList();
                if (_categoryFilter != "")
                {
                    rows = rows.Where((NmParticipant person) => person.CategoryId == _categoryFilter).ToList();
                }

                // The bracket card is shown only in bracket mode with a category chosen. bracket
                // may still be null here, before any bracket has been built.
                if (isPlace && placeMode == "bracket" && _categoryFilter != "")
                {
                    Body.Children.Add(Card("Сетка схваток", NmBracketBody(discipline.Id, bracket, rows), null));
                }

                Body.Children.Add(Card(discipline.Name + " · " + NationalMultiScoring.ModeLabel(discipline.ScoreMode), DisciplineTable(discipline, rows, places), null));
            }
        }
    }

    /// <summary>
    /// Returns a StackPanel with one banded grid per category name, or a muted note when there are
    /// no participants. places is read-only here; edits go through SaveAttempts.
    /// </summary>
    private UIElement DisciplineTable(NmDiscipline discipline, IReadOnlyList<NmParticipant> people, IReadOnlyDictionary<string, int> places)
    {
        if (people.Count == 0)
        {
            return Muted("В этом виде пока нет участников.");
        }

        // The number of attempt columns is kept between 1 and 5. For example, AttemptsCount 0
        // gives 1 and 7 gives 5.
        int attempts = Math.Clamp(discipline.AttemptsCount, 1, 5);
        bool isPlace = discipline.ScoreMode == "place";
        NmCompetitionSettings competitionSettings = _store.NmSettings(_tournament.Id);
        // Time disciplines with the running-final setting show exactly two result columns (heat
        // and final), whatever AttemptsCount is. A "best" column appears only for multi-attempt
        // disciplines that are not place-scored and have no running final.
        bool runningFinal = discipline.ScoreMode == "time" && competitionSettings.RunningFinal;
        int resultColumns = (runningFinal ? 2 : attempts);
        bool showBest = !isPlace && !runningFinal && attempts > 1;
        StackPanel content = new StackPanel();
        if (runningFinal)
        {
            content.Children.Add(Muted($"Финал для лучших {competitionSettings.Finalists}. Места этих участников — по финалу, остальные — по забегу."));
        }

        // Participants are grouped by category name. Each group's category Id is taken from its
        // first row, and that Id is used to look up the group's bracket.
        foreach (string category in people.Select((NmParticipant item) => item.CategoryName).Distinct())
        {
            List<NmParticipant> list = people.Where((NmParticipant item) => item.CategoryName == category).ToList();
            string categoryId = list[0].CategoryId;
            // When the category's bracket is active, places are shown as read-only badges instead
            // of input boxes.
            bool bracketActive = isPlace && _store.NmBracket(_tournament.Id, discipline.Id, categoryId)?.Active == true;
            list = SortedParticipants(list, places);
            content.Children.Add(MasWrestlingChrome.CategoryBand(category));
            // The columns are: number, draw, name (2.2 star), team (1.1 star, at most 200 wide),
            // then either one place column, or the result columns, an optional best column and a
            // place column.
            Grid protocolGrid = new Grid
            {
                MinWidth = 640.0
            };
            protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(36.0)
            });
            protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(48.0)
            });
            protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(2.2, GridUnitType.Star),
                MinWidth = 140.0
            });
            protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.1, GridUnitType.Star),
                MinWidth = 100.0,
                MaxWidth = 200.0
            });
            if (isPlace)
            {
                protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(64.0)
                });
            }
            else
            {
                for (int i = 0; i < resultColumns; i++)
                {
                    protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(runningFinal ? 88 : 72)
                    });
                }

                if (showBest)
                {
                    protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(72.0)
                    });
                }

                protocolGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(52.0)
                });
            }

            // The header goes in row 0. column advances after each cell, and the final place cell
            // uses it without incrementing because nothing follows it.
            int column = 0;
            AddCell(protocolGrid, 0, column++, CompactTh("№"));
            AddCell(protocolGrid, 0, column++, CompactSortTh("Жер.", "draw"));
            AddCell(protocolGrid, 0, column++, CompactSortTh("ФИО", "fio"));
            AddCell(protocolGrid, 0, column++, CompactSortTh("Команда", "team"));
            if (isPlace)
            {
                AddCell(protocolGrid, 0, column, CompactSortTh("Место", "place"));
            }
            else
            {
                for (int j = 0; j < resultColumns; j++)
                {
                    // Header labels are "Забег"/"Финал" for a running final, "Рез." for a single
                    // attempt, and П1..Пn otherwise.
                    AddCell(protocolGrid, 0, column++, (!runningFinal) ? ((resultColumns == 1) ? CompactTh("Рез.") : CompactTh("П" + (j + 1))) : CompactTh((j == 0) ? "Забег" : "Финал"));
                }

                if (showBest)
                {
                    AddCell(protocolGrid, 0, column++, CompactTh("Лучший"));
                }

                AddCell(protocolGrid, 0, column, CompactSortTh("Место", "place"));
            }

            // rowNo is both the displayed number and the grid row, starting at 1 below the header.
            int rowNo = 1;
            foreach (NmParticipant item in list)
            {
                // A participant with no recorded place gets 0, which is passed on to the badge or
                // the medal field.
                places.TryGetValue(item.Id, out var place);
                int row = rowNo;
                int col = 0;
                AddCell(protocolGrid, row, col++, ProtoCell(row.ToString(), false, true));
                AddCell(protocolGrid, row, col++, ProtoCell((item.DrawNo?.ToString()) ?? "", false, true));
                AddCell(protocolGrid, row, col++, ProtoCell(item.Fio, true, false));
                AddCell(protocolGrid, row, col++, ProtoCell(item.TeamName, false, false));
                if (isPlace)
                {
                    if (bracketActive)
                    {
                        AddCell(protocolGrid, row, col, PlaceBadge(place));
                    }
                    else
                    {
                        // In manual place mode the place is typed into the Attempt1 box and saved
                        // as a one-element array when the box loses focus.
                        TextBox box = ResultField(item.Attempt1 ?? "");
                        box.LostFocus += delegate
                        {
                            if (!_rendering)
                            {
                                SaveAttempts(item, new[] { box });
                            }
                        };
                        AddCell(protocolGrid, row, col, MedalField(box, place));
                    }
                }
                else
                {
                    // All boxes in a row share the same fields array in their closures, so leaving
                    // any one of them saves every attempt of that row together.
                    TextBox[] fields = new TextBox[resultColumns];
                    for (int j = 0; j < resultColumns; j++)
                    {
                        TextBox field = ResultField(item.Attempts[j] ?? "");
                        fields[j] = field;
                        field.LostFocus += delegate
                        {
                            if (!_rendering)
                            {
                                SaveAttempts(item, fields);
                            }
                        };
                        AddCell(protocolGrid, row, col++, field);
                    }

                    if (showBest)
                    {
                        // The best value comes from NationalMultiScoring.Best according to the
                        // scoring mode, and a null result is shown as empty.
                        AddCell(protocolGrid, row, col++, ProtoCell(NationalMultiScoring.Best(discipline.ScoreMode, item.Attempts) ?? "", true, true));
                    }

                    AddCell(protocolGrid, row, col, PlaceBadge(place));
                }

                rowNo++;
            }

            // The painted column count must equal the number of defined columns: 5 for
            // place-scored disciplines, otherwise 4 + results + best + place. Example: three
            // attempts with a best column give 4+3+1+1 = 9.
            MasWrestlingChrome.PaintHeader(protocolGrid, isPlace ? 5 : (4 + resultColumns + (showBest ? 1 : 0) + 1));
            content.Children.Add(ScrollTable(MasWrestlingChrome.Table(protocolGrid)));
        }

        return content;
    }
}

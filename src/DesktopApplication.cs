/*
 * Draws the lab topology as a canvas of draggable node buttons joined by lines, and keeps each
 * line's ends following its nodes as they move. It also builds device list rows and icons, sets
 * the canvas zoom, fills the selected device's connection panel, and picks the local client
 * program for a connection target. During a drag, the node button's mouse handlers call
 * MoveTopologyNode. That method clamps the position, stores it in _topologyNodePositions and moves
 * the button, then UpdateTopologyLines redraws every binding in _topologyLineBindings that touches
 * that node. Icons come from a zip read once from an embedded resource, and each decoded image is
 * cached in _eveIconCache under a key that includes its node or network kind.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PellaVan.Connect
{
    internal sealed partial class DesktopApplication
    {
        /// <summary>
        /// Anchors the start of the line at the stored position of the start node, offset to the
        /// horizontal centre and the icon's centre height. The end goes to the end node's stored
        /// position if it has one, and otherwise to FixedEnd. If neither exists, X2 and Y2 keep
        /// whatever values they last had.
        /// </summary>
        private void UpdateTopologyLine(TopologyLineBinding binding)
        {
            Point startPoint;
            // If the binding is incomplete or its start node has no stored position yet, the line
            // is left exactly as it is.
            if (binding == null || binding.Line == null || !_topologyNodePositions.TryGetValue(binding.StartNodeId, out startPoint))
            {
                return;
            }
            binding.Line.X1 = startPoint.X + (TopologyNodeWidth / 2);
            binding.Line.Y1 = startPoint.Y + TopologyNodeIconCentreY;

            Point endPoint;
            // A stored end node wins over FixedEnd, so a binding with both always follows the
            // node.
            if (!string.IsNullOrWhiteSpace(binding.EndNodeId) && _topologyNodePositions.TryGetValue(binding.EndNodeId, out endPoint))
            {
                binding.Line.X2 = endPoint.X + (TopologyNodeWidth / 2);
                binding.Line.Y2 = endPoint.Y + TopologyNodeIconCentreY;
                return;
            }
            // FixedEnd is used as absolute canvas coordinates, with no node-size offset added.
            if (binding.FixedEnd != null)
            {
                binding.Line.X2 = binding.FixedEnd.Value.X;
                binding.Line.Y2 = binding.FixedEnd.Value.Y;
            }
        }

        /// <summary>
        /// Scans every binding and redraws those whose start or end is this node, so lines on both
        /// sides of a dragged node follow it.
        /// </summary>
        private void UpdateTopologyLines(string nodeId)
        {
            foreach (TopologyLineBinding binding in _topologyLineBindings.Where(item => item.StartNodeId == nodeId || item.EndNodeId == nodeId))
            {
                UpdateTopologyLine(binding);
            }
        }

        /// <summary>
        /// Keeps the node at least 10 units inside every canvas edge before storing it. Example: on
        /// a canvas 1000 wide with a node 100 wide, X is held to 10..890, so a drag to X = 950
        /// stores 890. If the canvas is too small for that range, the outer Math.Max wins and the
        /// node sits at 10.
        /// </summary>
        private void MoveTopologyNode(TopologyNodeDto node, Button button, Point point)
        {
            if (node == null || button == null || TopologyCanvas == null)
            {
                return;
            }
            Point clamped = new Point(
                Math.Max(10, Math.Min(TopologyCanvas.Width - TopologyNodeWidth - 10, point.X)),
                Math.Max(10, Math.Min(TopologyCanvas.Height - TopologyNodeHeight - 10, point.Y)));
            // The clamped value is what gets stored, so line anchors and the next drag start both
            // match where the button really is.
            _topologyNodePositions[node.id] = clamped;
            Canvas.SetLeft(button, clamped.X);
            Canvas.SetTop(button, clamped.Y);
            UpdateTopologyLines(node.id);
        }

        /// <summary>
        /// Hit testing is off so that pointer input passes through the network visual. A missing
        /// name shows a fixed placeholder label.
        /// </summary>
        private FrameworkElement CreateTopologyNetworkVisual(TopologyNetworkDto network)
        {
            StackPanel panel = new StackPanel
            {
                Width = TopologyNetworkWidth,
                Height = TopologyNetworkHeight,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            panel.Children.Add(CreateEveIconElement(network.icon, true, 42, network.type));
            panel.Children.Add(new TextBlock
            {
                Text = network.name ?? "Lab network",
                FontSize = 9,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#31553C"),
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 3, 4, 0)
            });
            return panel;
        }

        /// <summary>
        /// Builds a fixed-size node button with an icon, a running-state dot, the name and a status
        /// word. Tag is "Selected" only when this node's id equals the selected node's id, and null
        /// otherwise.
        /// </summary>
        private Button CreateTopologyNodeCanvasButton(TopologyNodeDto node)
        {
            bool selected = _selectedTopologyNode != null && _selectedTopologyNode.id == node.id;
            Button button = new Button
            {
                Width = TopologyNodeWidth,
                Height = TopologyNodeHeight,
                Style = (Style)MainWindow.FindResource("TopologyNodeButton"),
                Margin = new Thickness(0),
                Tag = selected ? "Selected" : null,
                ToolTip = (node.name ?? "Unnamed device") + (node.running ? " · Running" : " · Stopped") + " · Drag to reposition"
            };
            AutomationProperties.SetName(button, "Select or move node " + (node.name ?? "Unnamed device"));

            StackPanel stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            Grid iconHost = new Grid { Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Center };
            iconHost.Children.Add(CreateEveIconElement(node.icon, false, 48, node.template));
            Ellipse status = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = node.running ? Brush("#4F775B") : Brush("#AAA498"),
                Stroke = Brush("#FFFCF5"),
                StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 1, 1)
            };
            iconHost.Children.Add(status);
            stack.Children.Add(iconHost);
            stack.Children.Add(new TextBlock
            {
                Text = node.name ?? "Unnamed device",
                Width = 100,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 0, 0)
            });
            stack.Children.Add(new TextBlock
            {
                Text = node.running ? "RUNNING" : "STOPPED",
                FontSize = 9,
                Foreground = node.running ? Brush("#4F775B") : Brush("#7F7A70"),
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0)
            });
            button.Content = stack;

            // These locals are captured by the handlers below, so each button keeps its own drag
            // state between events.
            bool mouseDown = false;
            bool moved = false;
            Point mouseStart = new Point();
            Point nodeStart = new Point();
            // Records where the press happened and where the node was, both in canvas coordinates.
            // It then captures the mouse so that moves and the release still reach this button
            // when the pointer leaves it.
            button.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs eventArgs)
            {
                mouseDown = true;
                moved = false;
                mouseStart = eventArgs.GetPosition(TopologyCanvas);
                // If the node has no stored position yet, the drag starts from the button's
                // current Canvas.Left and Canvas.Top.
                if (!_topologyNodePositions.TryGetValue(node.id, out nodeStart))
                {
                    nodeStart = new Point(Canvas.GetLeft(button), Canvas.GetTop(button));
                }
                button.CaptureMouse();
            };
            button.PreviewMouseMove += delegate(object sender, MouseEventArgs eventArgs)
            {
                if (!mouseDown || eventArgs.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }
                Point current = eventArgs.GetPosition(TopologyCanvas);
                Vector delta = current - mouseStart;
                // Movement below 4 units of combined horizontal and vertical distance is not a
                // drag, so a slightly shaky click does not move the node. Example: a delta of (2,
                // 1) sums to 3 and is ignored, while (3, 2) sums to 5 and starts the drag. Once
                // moved is true, every later move applies, however small.
                if (!moved && Math.Abs(delta.X) + Math.Abs(delta.Y) < 4)
                {
                    return;
                }
                moved = true;
                // The new position is the start position plus the pointer's offset, so the node
                // keeps the grab point under the pointer while MoveTopologyNode clamps it.
                MoveTopologyNode(node, button, new Point(nodeStart.X + delta.X, nodeStart.Y + delta.Y));
            };
            // moved is read before the state is reset so the completion step can tell a drag from
            // a plain click. The release is marked handled before being passed on.
            button.PreviewMouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs eventArgs)
            {
                if (!mouseDown)
                {
                    return;
                }
                bool wasMoved = moved;
                mouseDown = false;
                // Releasing capture also raises LostMouseCapture, which clears mouseDown a second
                // time without harm.
                button.ReleaseMouseCapture();
                eventArgs.Handled = true;
                CompleteTopologyNodePointerInteraction(node, wasMoved);
            };
            // If capture is taken away mid-drag, this clears the press state, so later moves
            // without a new press do nothing.
            button.LostMouseCapture += delegate(object sender, MouseEventArgs eventArgs)
            {
                mouseDown = false;
            };
            // Click selects the node for any activation that the mouse-up handler above does not
            // consume.
            button.Click += delegate
            {
                SelectTopologyNode(node);
            };
            return button;
        }

        /// <summary>
        /// Builds a compact list row for the node, with the same rule for the selected tag and the
        /// same selection on click, but without drag handling.
        /// </summary>
        private Button CreateTopologyNodeListRow(TopologyNodeDto node)
        {
            bool selected = _selectedTopologyNode != null && _selectedTopologyNode.id == node.id;
            Button button = new Button
            {
                Height = 38,
                Style = (Style)MainWindow.FindResource("DeviceRowButton"),
                Padding = new Thickness(9, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 4),
                Tag = selected ? "Selected" : null
            };
            AutomationProperties.SetName(button, "Select node " + (node.name ?? "Unnamed device"));
            button.Click += delegate { SelectTopologyNode(node); };
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid iconHost = new Grid { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
            iconHost.Children.Add(CreateEveIconElement(node.icon, false, 25, node.template));
            iconHost.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = node.running ? Brush("#4F775B") : Brush("#AAA498"),
                Stroke = Brush("#FFFCF5"),
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            });
            row.Children.Add(iconHost);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = node.name ?? "Unnamed device", FontSize = 11, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = node.template ?? "unknown", FontSize = 9, Foreground = Brush("#63706A"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            button.Content = row;
            return button;
        }

        /// <summary>
        /// Uses the icon-pack bitmap when LoadEveIcon returns one. Otherwise it falls back to a
        /// font glyph chosen from the lowercased fallback text. Network visuals always get one
        /// fixed glyph. The other checks run in order: "win", then "linux" or "server", then
        /// "switch" or "iol", then a default. So a value such as "winserver" matches the first
        /// check. The glyph is sized to 66% of the box, for example 31.68 for a size of 48.
        /// </summary>
        private FrameworkElement CreateEveIconElement(string iconName, bool network, double size, string fallback)
        {
            BitmapSource bitmap = LoadEveIcon(iconName, network);
            if (bitmap != null)
            {
                Image image = new Image
                {
                    Width = size,
                    Height = size,
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                return image;
            }
            // A null fallback becomes empty text, which matches none of the checks and gets the
            // default glyph.
            string id = (fallback ?? "").ToLowerInvariant();
            string glyph = network ? "\uE753" : id.Contains("win") ? "\uE770" : id.Contains("linux") || id.Contains("server") ? "\uE7F8" : id.Contains("switch") || id.Contains("iol") ? "\uE968" : "\uE8F1";
            return new TextBlock
            {
                Width = size,
                Height = size,
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * 0.66,
                Foreground = Brush("#3E7288"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
        }

        private BitmapSource LoadEveIcon(string iconName, bool network)
        {
            // Rejects blank names, names with a slash, backslash or NUL character, and names
            // longer than 164 characters, before any lookup is done.
            if (string.IsNullOrWhiteSpace(iconName) || iconName.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0 || iconName.Length > 164)
            {
                return null;
            }
            // The prefix gives node and network icons separate cache entries and separate archive
            // names, even when the icon name is the same.
            string cacheKey = (network ? "network:" : "node:") + iconName;
            BitmapSource cached;
            if (_eveIconCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }
            try
            {
                // The archive bytes are read from the embedded resource on the first call that
                // misses the cache. If that read throws, the field stays null and the read is
                // tried again on the next call.
                if (_eveIconPackBytes == null)
                {
                    _eveIconPackBytes = ReadResourceBytes("PellaVan.Connect.EveIcons.zip");
                }
                string hash;
                using (SHA256 sha = SHA256.Create())
                {
                    // The archive entry name is the SHA-256 of the cache key as 64 lowercase hex
                    // digits with the dashes removed, giving names like "icons/<64 hex>.png".
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(cacheKey))).Replace("-", "").ToLowerInvariant();
                }
                // Each cache miss opens a new read-only archive over the shared byte array.
                using (MemoryStream zipStream = new MemoryStream(_eveIconPackBytes, false))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, false))
                {
                    ZipArchiveEntry entry = archive.GetEntry("icons/" + hash + ".png");
                    // Skips missing entries and any entry whose uncompressed size is 0 or over 512
                    // KiB (524288 bytes). Those misses are not cached, so the archive is searched
                    // again on a later call.
                    if (entry == null || entry.Length < 1 || entry.Length > 512 * 1024)
                    {
                        return null;
                    }
                    using (Stream entryStream = entry.Open())
                    using (MemoryStream imageStream = new MemoryStream())
                    {
                        entryStream.CopyTo(imageStream);
                        imageStream.Position = 0;
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the memory stream can
                        // be disposed right after. Freeze makes the bitmap immutable so it can be
                        // shared from the cache.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = imageStream;
                        image.EndInit();
                        image.Freeze();
                        _eveIconCache[cacheKey] = image;
                        return image;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is reduced to the exception's type name and message in
                // _eveIconLoadError, and the caller gets null, which leads to the glyph fallback.
                _eveIconLoadError = exception.GetType().Name + ": " + exception.Message;
            }
            return null;
        }

        private void SetTopologyZoom(double value)
        {
            // Clamps zoom to the range 0.35..1.8, so a request of 2.0 becomes 1.8. A
            // LayoutTransform is used so the scaled size feeds into layout and the scroll viewer's
            // extent.
            _topologyZoom = Math.Max(0.35, Math.Min(1.8, value));
            if (TopologyCanvas != null)
            {
                TopologyCanvas.LayoutTransform = new ScaleTransform(_topologyZoom, _topologyZoom);
            }
        }

        /// <summary>
        /// Clears the pending-fit flag and chooses the largest zoom at which the whole canvas fits,
        /// leaving a 16-unit margin. It never zooms in past 1.0. The default of 0.5 is used while
        /// the viewer is 40 units or less in either direction, or when the canvas has no positive
        /// size.
        /// </summary>
        private void FitTopology()
        {
            _topologyFitPending = false;
            double fit = 0.5;
            if (TopologyScrollViewer != null && TopologyCanvas != null && TopologyScrollViewer.ActualWidth > 40 && TopologyScrollViewer.ActualHeight > 40 && TopologyCanvas.Width > 0 && TopologyCanvas.Height > 0)
            {
                double width = Math.Max(0.35, (TopologyScrollViewer.ActualWidth - 16) / TopologyCanvas.Width);
                double height = Math.Max(0.35, (TopologyScrollViewer.ActualHeight - 16) / TopologyCanvas.Height);
                // Each axis ratio is at least 0.35 and the smaller one wins. Example: a viewer of
                // 816×416 and a canvas of 1600×1200 give 0.5 and 0.333. The second is raised to
                // 0.35, so the fit is 0.35.
                fit = Math.Min(1.0, Math.Min(width, height));
            }
            SetTopologyZoom(fit);
            if (TopologyScrollViewer != null)
            {
                TopologyScrollViewer.ScrollToHome();
            }
        }

        private Border CreateProtocolPill(TargetDto target)
        {
            string text = ShortConnectionLabel(target);
            // ConnectionColors gives the pill's background as Item1 and its text colour as Item2.
            Tuple<string, string> colors = ConnectionColors(target);
            return new Border
            {
                CornerRadius = new CornerRadius(10), Background = Brush(colors.Item1), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(4, 0, 0, 0),
                Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush(colors.Item2) }
            };
        }

        /// <summary>
        /// When the lab detail page is visible it takes over the rendering. Otherwise the
        /// connection list is cleared first, so no rows from the previous device remain even when
        /// no device is selected.
        /// </summary>
        private void RenderDetails()
        {
            if (LabDetailPage != null && LabDetailPage.Visibility == Visibility.Visible)
            {
                RenderLabDetail();
                return;
            }
            ConnectionListPanel.Children.Clear();
            if (_selectedDevice == null)
            {
                DetailEmpty.Visibility = Visibility.Visible;
                DetailContent.Visibility = Visibility.Collapsed;
                return;
            }
            DetailEmpty.Visibility = Visibility.Collapsed;
            DetailContent.Visibility = Visibility.Visible;
            DetailDeviceInitial.Text = DeviceInitial(_selectedDevice);
            DetailName.Text = _selectedDevice.Name;
            DetailMeta.Text = DeviceMeta(_selectedDevice) + "  ·  " + FriendlyLab(_selectedDevice.Lab);

            // Adds one option per connection in stored order, then the routed-access section.
            foreach (TargetDto target in _selectedDevice.Connections)
            {
                ConnectionListPanel.Children.Add(CreateConnectionOption(target));
            }
            RenderRoutedAccess();
        }

        /// <summary>
        /// Returns the first connection with a non-blank id. It returns null when the device is
        /// null or has no such connection.
        /// </summary>
        private static TargetDto RepresentativeTarget(DeviceView device)
        {
            return device == null ? null : device.Connections.FirstOrDefault(IsAvailable);
        }

        private static int RoutePrefixLength(string prefix)
        {
            string[] bits = (prefix ?? "").Split('/');
            int value;
            return bits.Length == 2 && int.TryParse(bits[1], out value) ? value : 24;
        }

        /// <summary>
        /// Builds a row in one of three states. Unavailable rows show Setup. Available rows with a
        /// running process for the target id show Close. Other available rows show Open with the
        /// primary style. The state is fixed when the row is built, so the panel must be rendered
        /// again after connecting or closing for the label to change.
        /// </summary>
        private Border CreateConnectionOption(TargetDto target)
        {
            bool available = IsAvailable(target);
            bool active = available && _activeProcesses.ContainsKey(target.id);
            Border option = new Border
            {
                BorderBrush = Brush("#C9C4B8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 4, 5, 4),
                Margin = new Thickness(0, 0, 0, 3), Background = available ? Brush("#FFFCF5") : Brush("#F2EFE8")
            };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Unavailable targets use fixed muted colours instead of the target's own.
            Tuple<string, string> colors = available ? ConnectionColors(target) : Tuple.Create("#E9EDF0", "#6F7F8C");
            Border icon = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(3), Background = Brush(colors.Item1), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = ConnectionIcon(target), FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brush(colors.Item2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            grid.Children.Add(icon);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = ConnectionLabel(target), FontSize = 11, FontWeight = FontWeights.SemiBold });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            Button button = new Button
            {
                Content = !available ? "Setup" : (active ? "Close" : "Open"),
                Style = (Style)MainWindow.FindResource(available && !active ? "PrimaryButton" : "SecondaryButton"),
                Width = 52,
                Height = 26,
                Padding = new Thickness(7, 0, 7, 0),
                FontSize = 10,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // This label reads _selectedDevice.Name, which is set whenever RenderDetails gets this
            // far.
            AutomationProperties.SetName(button, available
                ? "Connect to " + _selectedDevice.Name + " using " + ConnectionLabel(target)
                : "Show setup requirements for " + ConnectionLabel(target));
            button.Click += delegate
            {
                if (available)
                {
                    // Uses the captured active flag, so a click on a stale row acts on the state
                    // the row was built with.
                    if (active) CloseTarget(target); else ConnectTargetAsync(target);
                }
                else
                {
                    MessageBox.Show(AccessRequirementText(target), Product + " · " + ConnectionLabel(target), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
            option.Child = grid;
            return option;
        }

        /// <summary>
        /// Returns null when nothing local is missing. Web targets need nothing. RDP needs the
        /// detected Remote Desktop executable to exist. VNC and SSH need their configured client
        /// path to exist. Every other kind returns null here.
        /// </summary>
        private string LocalApplicationProblem(TargetDto target)
        {
            if (IsWebTarget(target))
            {
                return null;
            }
            if (target.kind == "guest-rdp")
            {
                return File.Exists(DetectRdp()) ? null : "Microsoft Remote Desktop was not found on this Windows computer.";
            }
            if (target.kind == "guest-vnc")
            {
                return ExistingPath(_settings.VncClientPath) == null ? "Choose a VNC viewer in Settings." : null;
            }
            if (target.kind == "guest-ssh")
            {
                return ExistingPath(_settings.SshClientPath) == null ? "Choose PuTTY, KiTTY, or an SSH application in Settings." : null;
            }
            return null;
        }
        /// <summary>
        /// Maps the target kind to the port that did not answer. Any kind not listed, including
        /// unknown ones, gets the HTTP port 80 text.
        /// </summary>
        private static string ServiceNotReadyMessage(TargetDto target)
        {
            if (target.kind == "guest-rdp")
            {
                return "The device address was found, but Remote Desktop did not answer on TCP 3389.";
            }
            if (target.kind == "guest-ssh")
            {
                return "The device address was found, but SSH did not answer on TCP 22.";
            }
            if (target.kind == "guest-vnc")
            {
                return "The device address was found, but VNC did not answer on TCP 5900.";
            }
            if (target.kind == "guest-https")
            {
                return "The device address was found, but HTTPS did not answer on TCP 443.";
            }
            return "The device address was found, but HTTP did not answer on TCP 80.";
        }
        /// <summary>
        /// Sets client to a tag for the launcher and path to the program to run, and returns false
        /// after reporting a problem. Web targets get "browser" with an empty path. RDP, and
        /// consoles over RDP, use the detected Remote Desktop program. VNC, and consoles over VNC,
        /// use the configured viewer. Every other kind goes through the SSH and console branch.
        /// When prompt is true, a missing program can be picked, and the pick is saved and shown in
        /// the settings fields.
        /// </summary>
        private bool ResolveClient(TargetDto target, bool prompt, out string client, out string path)
        {
            client = "";
            path = "";
            if (IsWebTarget(target))
            {
                client = "browser";
                return true;
            }
            if (target.kind == "guest-rdp" || (target.kind == "eve-console" && target.protocol == "rdp"))
            {
                client = "mstsc";
                path = DetectRdp();
                if (!File.Exists(path))
                {
                    SetStatus("Microsoft Remote Desktop was not found on this computer.", true);
                    return false;
                }
                return true;
            }
            if (target.kind == "guest-vnc" || (target.kind == "eve-console" && target.protocol == "vnc"))
            {
                client = "vnc";
                path = ExistingPath(_settings.VncClientPath);
                if (path == null && prompt)
                {
                    // A picked VNC viewer is saved without any further check beyond being chosen.
                    path = ChooseExecutable("Choose a VNC viewer", _settings.VncClientPath);
                    if (path != null)
                    {
                        _settings.VncClientPath = path;
                        SaveSettings();
                        UpdateSettingsFields();
                    }
                }
                if (path == null)
                {
                    SetStatus("Choose a VNC viewer in Settings before connecting.", true);
                    return false;
                }
                return true;
            }
            bool console = target.kind == "eve-console";
            path = ExistingPath(_settings.SshClientPath);
            // For device consoles, a configured application that SupportsConsole rejects counts as
            // missing, so the user is asked to choose again.
            if (path != null && console && !SupportsConsole(path))
            {
                path = null;
            }
            if (path == null && prompt)
            {
                path = ChooseExecutable(console ? "Choose PuTTY or KiTTY for the device console" : "Choose an SSH application", _settings.SshClientPath);
                if (path != null)
                {
                    // A picked console application that is not supported returns false after the
                    // message box, without being saved and without a status line.
                    if (console && !SupportsConsole(path))
                    {
                        MessageBox.Show("Device consoles need PuTTY or KiTTY. Select putty.exe or kitty.exe.", "Choose a console application", MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                    _settings.SshClientPath = path;
                    SaveSettings();
                    UpdateSettingsFields();
                }
            }
            if (path == null)
            {
                SetStatus("Choose an SSH or console application in Settings before connecting.", true);
                return false;
            }
            // The tag depends only on the chosen program. An SSH target whose program passes
            // SupportsConsole also gets "putty".
            client = SupportsConsole(path) ? "putty" : "ssh";
            return true;
        }
        /// <summary>
        /// A target counts as available only when it has a non-blank id.
        /// </summary>
        private static bool IsAvailable(TargetDto target) { return target != null && !string.IsNullOrWhiteSpace(target.id); }

        private static bool IsWebTarget(TargetDto target)
        {
            // The match is case-insensitive, unlike the exact kind comparisons elsewhere in this
            // class.
            return target != null && (string.Equals(target.kind, "guest-http", StringComparison.OrdinalIgnoreCase) || string.Equals(target.kind, "guest-https", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSharedFirewall(TargetDto target)
        {
            // The lab path must start with "/Shared/" using a case-sensitive ordinal match. The
            // template is trimmed and lowercased before it is checked against three fixed names,
            // so " PaloAlto " matches.
            if (target == null || string.IsNullOrWhiteSpace(target.lab) || !target.lab.StartsWith("/Shared/", StringComparison.Ordinal)) return false;
            string template = (target.template ?? "").Trim().ToLowerInvariant();
            return template == "paloalto" || template == "panos" || template == "fortinet";
        }
    }
}

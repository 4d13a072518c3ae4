namespace Zennevio.Workbench;

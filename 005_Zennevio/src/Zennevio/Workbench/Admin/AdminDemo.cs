/*
 * Builds an in-memory AdminHost for the admin window. A local list of five template rows is
 * captured by every callback, so listing, detail, bend test, copy and delete all read and change
 * the same list for as long as the returned host lives. Detail pages are built from a row's ranges
 * plus fixed localized texts. Copy appends to the list and delete removes from it, while new and
 * edit return a failed result without touching data. The optional log delegate receives gallery
 * inserts and folder-open requests, and SeedModules separately fills a ModuleStore with five
 * sample modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using Zennevio.Workbench;

namespace Zennevio.Workbench.Admin;

/// <summary>AdminDemo — 데모 데이터·콜백 번들(AdminDemo). 창 오픈 직후 모든 버튼의 피드백을
/// 보장한다(복제·삭제는 메모리 목록에만 반영).</summary>
public static class AdminDemo
{
    /// <summary>
    /// Each call creates a fresh row list, so copies and deletes made through one host are not seen
    /// by another host. A null log makes InsertModule and OpenFolder write nothing, though
    /// InsertModule still returns its result.
    /// </summary>
    public static AdminHost Host(Action<string>? log = null)
    {
        // The seeded rows mix read-only and editable templates and include one with equal width
        // bounds (600/600), whose range prints as the single value "600".
        var rows = new List<TemplateRow>
        {
            new() {Id="tpl_base", Name="Base", Category="하부장", Version="v4.2.1",
                   WidthMin=600, WidthMax=1200, DepthMin=450, DepthMax=600, HeightMin=680, HeightMax=900, SpecCount=6, ReadOnly=true},
            new() {Id="tpl_wall", Name="Wall", Category="하부장", Version="v4.1.0",
                   WidthMin=400, WidthMax=900, DepthMin=450, DepthMax=600, HeightMin=680, HeightMax=900, SpecCount=4},
            new() {Id="tpl_tall", Name="Tall", Category="키큰장", Version="v4.2.1",
                   WidthMin=600, WidthMax=1200, DepthMin=300, DepthMax=400, HeightMin=600, HeightMax=900, SpecCount=5, ReadOnly=true},
            new() {Id="demo_pantry", Name="Pantry", Category="갤러리", Version="v1.0.0",
                   WidthMin=800, WidthMax=2400, DepthMin=550, DepthMax=620, HeightMin=2000, HeightMax=2800, SpecCount=9},
            new() {Id="1055", Name="엔드장 연결", Category="연결 부속", Version="v1.1.0",
                   WidthMin=600, WidthMax=600, DepthMin=560, DepthMax=600, HeightMin=2000, HeightMax=2400, SpecCount=2},
        };
        // Holds bend test reports keyed by template id; a later test of the same id overwrites the
        // earlier report.
        var reports = new Dictionary<string, BendTestReport>();

        // Builds a detail page from the row's ranges and count plus fixed localized rows. For
        // example, tpl_wall gives the subtitle "하부장 · v4.1.0 · 4개 정의" and the width value "400 ~
        // 900".
        TemplateDetail Detail(string id)
        {
            // First throws InvalidOperationException when no row has the id, so callers check that
            // the id exists before calling, as GetTemplate does.
            var r = rows.First(x => x.Id == id);
            return new TemplateDetail
            {
                Id = r.Id, Name = r.Name,
                Subtitle = $"{r.Category} · {r.Version} · {r.SpecCount}개 정의",
                Groups = new List<ParamGroup>
                {
                    new() {Title="치수 범위", Rows = new List<ParamRow>
                    {
                        new() {Key="Size.W", Label="폭", Value=r.WidthRange, Unit="mm"},
                        new() {Key="Size.D", Label="깊이", Value=r.DepthRange, Unit="mm"},
                        new() {Key="Size.H", Label="높이", Value=r.HeightRange, Unit="mm"},
                    }},
                    new() {Title="생성 기본값", Rows = new List<ParamRow>
                    {
                        new() {Key="Feature_Station", Label="스테이션", Value=UiText.dnv(), Unit="mm"},
                        new() {Key="Feature_Depth", Label="카우치 깊이", Value=UiText.fng()},
                        new() {Key="Feature_Drawer", Label="서랍", Value=UiText.ebl(), Unit="mm"},
                    }},
                    new() {Title="적용 도어", Rows = new List<ParamRow>
                    {
                        new() {Key="적용 도어", Label="기본 도어", Value=UiText.fni()},
                        new() {Key=UiText.fnj(), Label=UiText.dpz(), Value=UiText.ebp()},
                        new() {Key=UiText.fnk(), Label=UiText.edw(), Value=r.Category == "키큰장" ? UiText.edv() : UiText.fnl()},
                    }},
                    new() {Title="유효 규칙", Note="도입부 고유 규칙은 도면 준거 한 항목입니다. Feature 치수식은 참조 도면 기준이며 행별 보정은 I2.11 단일 경계에서 재작성됩니다.", Rows = new List<ParamRow>
                    {
                        new() {Key="(참조 도면: 하부장)", Label="", Value=UiText.dqi(), Unit="mm"},
                        new() {Key="DRWLIST.csv 9행", Label="", Value=UiText.dql(), Unit="mm"},
                        new() {Key="(제조 참값)", Label="", Value=UiText.ect(), Unit="mm"},
                    }},
                },
            };
        }

        // NewTemplate and EditTemplate always return a failed CommitResult with a fixed message
        // and leave the rows unchanged.
        return new AdminHost
        {
            Version = "0.3.0 (.13.7)",
            ListTemplates = () => rows.ToList(),
            GetTemplate = id => rows.Any(r => r.Id == id) ? Detail(id) : null,
            BendTest = id =>
            {
                // There is no existence check here, so an unknown id throws from First.
                var r = rows.First(x => x.Id == id);
                // 멱등 — 같은 템플릿은 항상 같은 판정.
                var ok = r.WidthMin >= 400;
                var rep = new BendTestReport { Ok = ok, Cases = new List<BendCase>
                {
                    new($"최소 폭 {TemplateRow.FormatValue(r.WidthMin)} × {TemplateRow.FormatValue(r.DepthMin)} × {TemplateRow.FormatValue(r.HeightMin)}", ok, ok ? "정상" : "범위 미달"),
                    new($"최대 폭 {TemplateRow.FormatValue(r.WidthMax)} × {TemplateRow.FormatValue(r.DepthMax)} × {TemplateRow.FormatValue(r.HeightMax)}", true, "정상"),
                    new($"폭 중간·깊이 최대 {TemplateRow.FormatValue(r.WidthMin)} × {TemplateRow.FormatValue(r.DepthMax)} × {TemplateRow.FormatValue(r.HeightMax)}", true, "정상"),
                    new($"폭 최대·깊이 최소 {TemplateRow.FormatValue(r.WidthMax)} × {TemplateRow.FormatValue(r.DepthMin)} × {TemplateRow.FormatValue(r.HeightMin)}", true, "정상 · 하부장 수치 참지점"),
                }};
                // The report is stored before it is returned, replacing any earlier entry for this
                // id.
                reports[id] = rep;
                return rep;
            },
            NewTemplate = () => new CommitResult(false, "CATIA 3.6.R1(.13.7) 편집 연결 예정 · v0.2에서는 읽기 전용"),
            CopyTemplate = id =>
            {
                // An unknown id throws here, as in BendTest.
                var src = rows.First(r => r.Id == id);
                // The new id appends the current row count, so copying tpl_base from the five
                // seeded rows gives tpl_base_copy5. ReadOnly is not copied, so the copy takes the
                // property's default, and the version is set to a fixed value rather than the
                // source's.
                var copy = new TemplateRow
                {
                    Id = src.Id + "_copy" + rows.Count, Name = src.Name + " 사본", Category = src.Category, Version = "v1.1.0",
                    WidthMin = src.WidthMin, WidthMax = src.WidthMax, DepthMin = src.DepthMin, DepthMax = src.DepthMax,
                    HeightMin = src.HeightMin, HeightMax = src.HeightMax, SpecCount = src.SpecCount,
                };
                // Adding to the captured list makes the copy appear in the next ListTemplates call
                // and lets GetTemplate and BendTest find it.
                rows.Add(copy);
                return new CommitResult(true, $"'{copy.Name}' 사본 생성 · 사본 수정 메뉴는 CATIA 3.6.R1(.13.7) 며칠 예정");
            },
            EditTemplate = _ => new CommitResult(false, "CATIA 3.6.R1(.13.7) 편집 연결 예정 · v0.2에서는 읽기 전용"),
            DeleteTemplate = id =>
            {
                // RemoveAll returns the number of rows removed, so success means at least one row
                // matched; an unknown id yields false together with the failure message.
                var removed = rows.RemoveAll(r => r.Id == id) > 0;
                return new CommitResult(removed, removed ? "템플릿 삭제 완료" : "읽기 전용 원본은 삭제할 수 없습니다");
            },
            SetDefaultTemplate = id => new CommitResult(rows.Any(r => r.Id == id), "기본 템플릿 변경 완료"),
            SaveFromDrawing = () => new ModuleCapture
            {
                Payload = UiText.fmy(), PayloadKind = UiText.fmz(), Width = 1600, Depth = 600, Height = 2400, SuggestedName = UiText.fna(),
            },
            InsertModule = (item, payload) =>
            {
                // Logs only the item id and the payload length, not the payload contents.
                log?.Invoke($"[Gallery] #{item.Id} payload {payload.Length}");
                return new CommitResult(true, $"'{item.Name}' 모듈 삽입 요청 · 실제 파일 새로 만들기는 모듈 라이브러리 파일 저장소 단계에서 연결");
            },
            OpenFolder = p => log?.Invoke($"📁 {p}"),
        };
    }

    /// <summary>모듈 데모 시드 — 데모 모듈 5개.</summary>
    public static void SeedModules(ModuleStore store)
    {
        // Five Save calls in a fixed order. The items differ only in name, category and dimensions
        // and share the author, the payload string and the final argument.
        store.Save(new ModuleItem { Name = "시방서 링크", Category = "갤러리", Width = 2400, Depth = 600, Height = 2600, Author = "홍길동" }, "{\"link\":\"httpsブック://specs.example/spec/pai\"}", "24/10");
        store.Save(new ModuleItem { Name = "PAI 테스트", Category = UiText.fcc(), Width = 900, Depth = 560, Height = 2000, Author = "홍길동" }, "{\"link\":\"httpsブック://specs.example/spec/pai\"}", "24/10");
        store.Save(new ModuleItem { Name = "PAI3", Category = UiText.fce(), Width = 3200, Depth = 600, Height = 820, Author = "홍길동" }, "{\"link\":\"httpsブック://specs.example/spec/pai\"}", "24/10");
        store.Save(new ModuleItem { Name = "리네 4", Category = UiText.fcg(), Width = 2400, Depth = 350, Height = 720, Author = "홍길동" }, "{\"link\":\"httpsブック://specs.example/spec/pai\"}", "24/10");
        store.Save(new ModuleItem { Name = "PAI2", Category = UiText.fci(), Width = 1200, Depth = 380, Height = 2400, Author = "홍길동" }, "{\"link\":\"httpsブック://specs.example/spec/pai\"}", "24/10");
    }
}

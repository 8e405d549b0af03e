using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Editing
{
	// EVRARO.Editing 가 소비하는 프로젝트 파일 (Project.schema.json) 의 루트.
	//
	// 형식 책임은 여기(EVRARO.Editing) 에 둔다 — Contracts 도 App 도 아니다. .NET DTO 가
	// 직렬화 형상의 원본이고 schema/project.schema.json 은 이를 기술하는 문서이다.
	// 컴포넌트 간 형식 청약서는 cross-contracts/ 에서 갖는다.
	//
	// 설계 원칙 — "편집 의도, 파생 데이터 없음":
	//   편집 의도("무엇을 어디부터 어디까지 어떻게") 는 저장하고, 파생 데이터
	//   ("언제 눈에 보이는지" 등) 는 저장하지 않는다. 파생 값은 렌더러 안에서 계산한다.
	//   그래서 본 계약은 Fusion SequenceCutStart/Width 같은 무르머진 배치 값을
	//   두지 않는다 — 그것을 갖게 되면, 사용자가 손으로 다듬은 파일을 도구가 다시
	//   저장할 때 그 값이 낡은 채 남아 렌더 결과를 몰래 바꾼다(유실이 아니라 오동작).
	//   얻는 것 하나 — 편집이 곧 덤프이므로 도구로 연 파일과 손으로 다듬은 파일의
	//   차이가 의도뿐이다.
	//
	// 좌표·시간 단위 — 좌표는 캔버스 기준 픽셀, 시간은 프레임 정수.
	public sealed record Project
	{
		/// <summary>
		/// Version this code writes; a new Project always starts at it, while a read file keeps
		/// whatever Schema it carried.
		/// </summary>
		public const int CurrentSchema = 1;

		public int Schema { get; init; } = CurrentSchema;

		// 생산 도구 이름 — 라운드트립 출처 기록(디버깅 부하), 동작에 쓰지 않는다.
		public string App { get; init; } = "";

		// 다음에 부여할 Track 식별자. 수기 편집으로 충돌할 수 있으므로 생성기는 저장 시
		// 실제 최대 ID 와 대조해 검증한다(더 큰 쪽을 기록).
		public int NextId { get; init; } = 1;

		public SequenceSettings Sequence { get; init; } = new();

		// 이 문서의 모든 자막 레인이 참조하는 표시 서체 계열. 설치된 폰트 중에서 고르므로,
		// 문서 단위 단일 값일 때 저장 형식의 뜻이 흔들리지 않는다.
		public string CaptionFont { get; init; } = ProjectRules.DefaultFont;

		/// <summary>
		/// Starts empty rather than default, so code can enumerate it without an IsDefault check
		/// even when the file has no sources.
		/// </summary>
		public ImmutableArray<MediaSource> Sources { get; init; } = ImmutableArray<MediaSource>.Empty;

		// 배열 순서 = 트랙 합성 순서(아래로 갈수록 위) — 트랙 ID(레퍼런스)는 이 순서와 무관하다.
		public ImmutableArray<Track> Tracks { get; init; } = ImmutableArray<Track>.Empty;

		public Marks Marks { get; init; } = new();

		public OutputSettings Output { get; init; } = new();

		// 본 계약(v1) 에 대응 형식이 없는 트랙 항목 — 모르는 type 의 트랙 객체.
		// 대응 자리가 없어 손실 없이 다시 쓰려면 따로 담아 둔다.
		[JsonIgnore]
		public ImmutableArray<string> UnknownTracks { get; init; } = ImmutableArray<string>.Empty;

		/// <summary>
		/// Properties this type does not map land here on read and are written back on save, so a
		/// file from a newer tool survives a round trip; null when nothing unknown was read.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement> Extra { get; init; }
	}

	// 한 Sequence 한 설정 묶음. 방송 규격(2160p 프로파일) 전환은 이 값들의 교체로 일어난다.
	public sealed record SequenceSettings
	{
		public int Width { get; init; } = 1920;

		public int Height { get; init; } = 1080;

		/// <summary>
		/// FrameRate.Default is used when the file gives no rate.
		/// </summary>
		public FrameRate FrameRate { get; init; } = FrameRate.Default;

		public int SampleRate { get; init; } = 48000;

		public int Channels { get; init; } = 2;

		// 현재 바운드 값은 BT.709 / Limited(tv) 고정 — 읽고 그대로 내보낸다.
		public string ColorMatrix { get; init; } = "bt709";

		public string ColorRange { get; init; } = "tv";

		public EncodingDefaults Encoding { get; init; } = new();

		[JsonExtensionData]
		public Dictionary<string, JsonElement> Extra { get; init; }
	}

	// Media Encoder 기본값 — 출력 인코딩 규약(h264_nvenc, 오디오 192kbps).
	public sealed record EncodingDefaults
	{
		public string Codec { get; init; } = "h264_nvenc";

		/// <summary>
		/// Left at 0 when absent, since no default is set here.
		/// </summary>
		public int Bitrate { get; init; }

		public int AudioKbps { get; init; } = 192;

		[JsonExtensionData]
		public Dictionary<string, JsonElement> Extra { get; init; }
	}

	// 트랙 표시·구간 루프 마커와 현재 In/Out 내보내기 구간 — 전부 선택이다(없으면 생략).
	public sealed record Marks
	{
		/// <summary>
		/// Each mark is null when absent, so a missing mark is told apart from frame 0; all are
		/// frame integers.
		/// </summary>
		public long? In { get; init; }

		public long? Out { get; init; }

		public long? LoopIn { get; init; }

		public long? LoopOut { get; init; }

		[JsonExtensionData]
		public Dictionary<string, JsonElement> Extra { get; init; }
	}

	// 출력 전용 속성 — 현재 Region(원본 프레이밍 해제 크롭)만.
	public sealed record OutputSettings
	{
		// 원본 캔버스 기준 크롭 사각형 — 모두 원본 px.
		public PixelRect? Region { get; init; }

		/// <summary>
		/// Same round-trip bag as Project.Extra, kept per nested object.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement> Extra { get; init; }
	}
}

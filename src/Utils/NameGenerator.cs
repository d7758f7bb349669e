/*
 * Builds random player names from two built-in word lists. GenerateName picks, with 70 percent
 * odds, a single lowercased entry from the long list through GenerateNameLiteral, and otherwise
 * two short entries joined through GenerateNameRandom. It may then append a two-digit number to
 * names of ten characters or fewer. With the current lists every result is at most 15 characters.
 * Each draw creates a new Random, and the methods pause between draws, so each call blocks the
 * calling thread for a few milliseconds. The lists are only read, so no state carries over between
 * calls.
 */
using System;
using System.Threading;

namespace OverShootGeneralPlugin.Utils
{
	public class NameGenerator
	{
		/// <summary>
		/// Candidate names for the single-word path. Entries are drawn uniformly by index, so a
		/// name listed twice, such as "Thor", is twice as likely as one listed once. Entries longer
		/// than 15 characters are skipped by GenerateNameLiteral's redraw loop and are never
		/// returned.
		/// </summary>
		string[] nameLetter =
		{
			"Aspect", "Kraken", "Bender", "Lynch", "Big_Papa", "Mad_Dog",
			"Bowser", "ODoyle", "Bruise", "Psycho", "Cannon", "Ranger",
			"Clink", "Ratchet", "Cobra", "Reaper", "Colt", "Rigs", "Crank",
			"Ripley", "Creep", "Roadkill", "Daemon", "Ronin", "Decay", "Rubble",
			"Diablo", "Sasquatch", "Doom", "Scar", "Dracula", "Shiver", "Dragon",
			"Skinner", "Fender", "Skull_Crusher", "Fester", "Slasher", "Fisheye",
			"Steelshot", "Flack", "Surge", "Gargoyle", "Sythe", "Grave", "Trip",
			"Gunner", "Trooper", "Hash", "Tweek", "Hashtag", "Vein", "Indominus",
			"Void", "Ironclad", "Wardon", "Killer", "Wraith", "Knuckles", "Zero",
			"Steel", "Kevlar", "Lightning", "Tito", "Bullet-Proof", "Fire-Bred",
			"Titanium", "Hurricane", "Ironsides", "Iron-Cut", "Tempest", "Iron_Heart",
			"Steel_Forge", "Pursuit", "Steel_Foil", "Sick_Rebellious", "Upsurge",
			"Uprising", "Overthrow", "Breaker", "Sabotage", "Dissent", "Subversion",
			"Rebellion", "Insert", "Insurgent", "Accidental_Genius", "Acid_Gosling",
			"Admiral_Tot", "AgentHercules", "Airport_Hobo", "Alley_Frog", "Alpha",
			"AlphaReturns", "Angel", "AngelsCreed", "Arsenic_Coo", "Atomic_Blastoid",
			"Automatic_Slicer", "Baby_Brown", "Back_Bett", "Bad_Bunny", "Bazooka_Har-de-har",
			"Bearded_Angler", "Beetle_King", "Betty_Cricket", "Bit_Sentinel", "Bitmap",
			"BlacKitten", "Blister", "Blistered_Outlaw", "Blitz", "BloodEater", "Bonzai",
			"BoomBeachLuvr", "BoomBlaster", "Bootleg_Taximan", "Bowie", "Bowler",
			"Breadmaker", "Broomspun", "Buckshot", "Bug_Blitz", "Bug_Fire", "Bugger",
			"Cabbie", "Candy_Butcher", "Capital_F", "Captain_Peroxide", "Celtic_Charger",
			"Centurion_Sherman", "Cereal_Killer", "Chasm_Face", "Chew_Chew", "Chicago_Blackout",
			"Ballistic", "Furore", "Uproar", "Fury", "Ire", "Demented", "Wrath", "Madness",
			"Schizo", "Rage", "Savage", "Manic", "Frenzy", "Mania", "Derange", "CobraBite",
			"Cocktail", "CollaterolDamage", "CommandX", "Commando", "Congo_Wire", "Cool_Iris",
			"Cool_Whip", "Cosmo", "Crash_Override", "Crash_Test", "Crazy_Eights", "Criss_Cross",
			"Cross_Thread", "Cujo", "Cupid_Dust", "Daffy_Girl", "Dahlia_Bumble", "DaisyCraft",
			"Dancing_Madman", "Dangle", "DanimalDaze", "Dark_Horse", "Darkside_Orbit", "Darling_Peacock",
			"Day_Hawk", "Desert_Haze", "Desperado", "Devil_Blade", "Devil_Chick", "Dexter", "Diamond_Gamer",
			"Digger", "Disco_Potato", "Disco_Thunder", "DiscoMate", "Don_Stab", "Doz_Killer", "Dredd",
			"DriftDetector", "DriftManiac", "Drop_Stone", "Dropkick", "Drugstore_Cowboy", "DuckDuck", "Earl_of_Arms",
			"Easy_Sweep", "Eerie_Mizzen", "ElactixNova", "Elder_Pogue", "Electric_Player", "Electric_Saturn", "Ember_Rope",
			"Esquire", "ExoticAlpha", "EyeShooter", "Fabulous", "Fast_Draw", "FastLane", "Father_Abbot",
			"FenderBoyXXX", "Fennel_Dove", "Feral_Mayhem", "Fiend_Oblivion", "FifthHarmony", "Fire_Feline", "Fire_Fish",
			"FireByMisFire", "Fist_Wizard", "Atilla", "Darko", "Terminator", "Conqueror", "Mad_Max", "Siddhartha", "Suleiman",
			"Billy_the_Butcher", "Thor", "Napoleon", "Maximus", "Khan", "Geronimo", "Leon", "Leonidas", "Dutch", "Cyrus", "Hannibal",
			"Dux", "Mr_Blonde", "Agrippa", "Jesse_James", "Matrix", "Bleed", "X-Skull", "Gut", "Nail", "Jawbone", "Socket", "Fist",
			"Skeleton", "Footslam", "Tooth", "Craniax", "Head-Knocker", "Bone", "Razor", "Kneecap", "Cut", "Slaughter", "Soleus", "Gash", "Scalp",
			"Blood", "Scab", "Torque", "Torpedo", "Wildcat", "Automatic", "Cannon", "Hellcat", "Glock", "Mortar", "Tomcat", "Sniper", "Siege",
			"Panther", "Carbine", "Bullet", "Jaguar", "Javelin", "Aero", "Bomber", "Howitzer", "Albatross", "Strike_Eagle", "Gatling", "Arsenal",
			"Rimfire", "Avenger", "Hornet", "Centerfire", "Hazzard", "Grizzly", "Wolverine", "Deathstalker", "Snake", "Wolf", "Scorpion", "Vulture",
			"Claw", "Boomslang", "Falcon", "Fang", "Viper", "Ram", "Grip", "Sting", "Boar", "Black_Mamba", "Lash", "Tusk", "Goshawk", "Gnaw",
			"Polar_Bee", "Poppy_Coffee", "Poptart_AK47", "Prometheus", "Psycho_Thinker", "Pusher", "Racy_Lion", "RadioactiveMan", "Raid_Bucker",
			"Rando_Tank", "Ranger", "Red_Combat", "Red_Rhino", "RedFeet", "RedFisher", "RedMouth", "Reed_Lady", "Renegade_Slugger", "Reno_Monarch",
			"Returns", "RevengeOfOmega", "Riff_Raff", "Roadblock", "RoarSweetie", "Rocky_Highway", "Roller_Turtle", "Romance_Guppy", "Rooster",
			"Rude_Sniper", "Saint_La-Z-Boy", "Sandbox", "Scare_Stone", "ScaryNinja", "ScaryPumpkin", "Scrapper", "Scrapple", "Screw", "Screwtape",
			"Seal_Snake", "Shadow_Bishop", "Shadow_Chaser", "Sherwood_Gladiator", "Shooter", "ShowMeSunset", "ShowMeUrguts", "Sidewalk_Enforcer",
			"Sienna_Princess", "Silver_Stone", "Sir_Shove", "Skull_Crusher", "Sky_Bully", "Sky_Herald",
			"Amazon", "Majesty", "Anomaly", "Malice", "Banshee", "Mannequin", "Belladonna", "Minx", "Beretta", "Mirage", "Black_Beauty", "Nightmare",
			"Calypso", "Nova", "Carbon", "Pumps", "Cascade", "Raven", "Colada", "Resin", "Cosma", "Riveter", "Cougar", "Rogue", "Countess", "Roulette",
			"Enchantress", "Shadow", "Enigma", "Siren", "Femme_Fatale", "Stiletto", "Firecracker", "Tattoo", "Geisha", "T-Back", "Goddess", "Temperance",
			"Half_Pint", "Tequila", "Harlem", "Terror", "Heroin", "Thunderbird", "Infinity", "Ultra", "Insomnia", "Vanity", "Ivy", "Velvet", "Legacy", "Vixen",
			"Lithium", "Voodoo", "Lolita", "Wicked", "Lotus", "Widow", "Mademoiselle", "Xenon",
			"Dra_Pirilau", "XanaCarnivora", "Dapra20comer", "Tatycomendo", "Uhpapaichegou", "Rasgacu", "Cruizcredo", "Flamengolol", "Lord_fralda", "SeuVagem",
			"Beijosmeliga", "Headshot_gratis", "Estou_sem_municao", "Olha_o_passarinho", "Cavalo_amigavel", "SemNome", "RecebiSpam", "Kharne_Greylhada",
			"Boleto_Vazio", "Capa_Nera", "BatataSozinha", "FeraSokeRuim", "Amortyzador", "Parcyal_Mente", "VlogImundo", "After_Eita",
			"Erro_504", "PuleiMorri", "iRuim_20", "LaggandoD", "MeusProbrema", "NickO_Riginal", "ArsenalFunkeiro", "Rato_Atomico", "Bispo_Pelado",
			"Pablo_Escovando", "Byata_R3zando", "Cabo_Nero", "Bruxopolis", "Ze_Morteiro", "Juan_Casavelha", "Sayan_Casual", "Cherno_Borg", "Rick_Jaimes",
			"Tirona_Lapela", "JovemMistico", "Urso_Vago", "MonkeeFeice", "Major_Morte", "Tone_Yorke", "Fredo_Mercurio", "Davyd_Boyeae", "Ivete_Comgalo",
			"Eilish_Rijinha", "Atom_Jobine", "Ze_Aberration", "Sou1abismo", "Adaptoide", "DiegoDanger", "Dildo_Baggins", "Riddickulo", "Vinho_Diezel",
			"Ace", "Adonis", "Badboy", "Bam_Bam", "Bear", "Beast", "Beef", "Biggie", "Boner", "Boss", "Cowboy", "Daddy", "Elmo", "Gasoline", "Gangster",
			"Gizmo", "Godzilla", "Grandpa", "Grasshopper", "Handsome", "Harvard", "Hero", "Hercules", "Hollywood", "Hoss", "Hunk", "Jedi", "Macho", "Mayhem",
			"Motown", "Monster", "Moose", "Muscle", "Nemo", "Pickle", "Player", "Poker", "Pooh", "Pops", "Prince", "Pup", "Rockstar", "Romeo", "Scooter",
			"Skipper", "Sparkie", "Superfly", "Teddy", "Tiger", "Train", "Turtle", "Vegas", "Waldo", "Winner", "Cachorrao", "Gustavo_da_12", "AnaChe", "Gironda",
			"Melissagata", "Aquidisgraca", "Martaonde", "Severinnis", "Diegostore", "LucasLucao", "Armigoonline", "Catlucia", "Tonymarrento", "Deuonda", "Metira",
			"Akinori", "Thor", "Maximus", "Exterminator", "Overtaker", "Naoki", "Sniper", "RockyBalboa", "Jaguar", "Torpedo", "Hazzard", "Satoshi", "Scorpion",
			"Mcgregor", "Cobra", "Falcao", "Prodigy", "Zombie", "Napoleon", "Coyote", "Rocks", "Whiskey", "CRMessi", "Go_cu", "Painkiller", "Leon", "Kitsune",
			"Massacry", "Goblete", "TurboSquat", "HangLoose", "Mainframe", "CyberMancer", "Flint", "Pehkonen", "Sir_Mavros", "PointlessShot", "Salty_BR",
			"PanzerLow", "TrapTok", "ScourgeWolf", "SkyLord", "Drakkoo", "Guacanarix", "Anaphylaxis", "Claverol", "Ronak", "Thunder_Cloak", "Nygrum", "Alcatrax",
			"Black_Lot", "Othalium", "Onyx_Stryker", "Braquialys", "Crixos", "HydroSnake", "CTrlAltSNiper", "Crassus", "Baron_Zemek", "Rifleman_AT", "HeatSyka",
			"Ariete_Aereo", "BlackHearth", "Brock_Blast", "Blood_Vessel", "IceBerry", "Sakano", "Ahlkemysta", "SuzukiSamurai", "Tenso", "TreeSensa", "TheRAM",
			"Pinkie", "Alpina_Aster", "Magahis", "Nacht", "Nebel", "Girl_Power", "Pina_Colada", "Bolo_de_Creme", "Tempestade_de_Amor", "Namorada", "Girassol",
			"Menina_Ideal", "Caramelo", "Aurora_Boreal", "Malandra", "Ciganinha", "Debie", "Bayssa", "Athenas", "Isis", "Olimpia", "Gaia", "Eris", "Gueidy",
			"Europa", "Clyrene", "Erika", "Katana", "Katrielly", "Themis", "Clare", "Maia", "Aziza", "Ostara", "Pandora", "Aurora", "Harmonia", "artemis",
			"RainGurl", "DropHottie", "Mihano", "PukkaPie", "IrisAzul", "Rosae", "Cardi_C", "StutterBling", "R4taZana", "Barnacula", "BlekKween", "Strygga",
			"Razorina", "Blink_88", "BloodShed", "Urtyga", "CalfKilla", "SteinCastle", "CoachWhip", "Cypher", "Spectrum", "Amon_Ka", "Moonstar", "DarkCyfra",
			"DeathTrap", "Ambush", "Navalha", "Slayer", "Mog", "Hunter", "Mage", "Divine", "Arrow", "Shiryu", "Suprem", "Phoenix", "Legendary", "Instict",
			"Tears", "Envyus", "Rising", "Immortal", "Warlock", "ClashforCash", "Reaper", "Pantheon", "Maxthon", "Executor", "BloodFlare", "Summoners",
			"Banedragon", "Infinite", "Bruiser", "Punisher", "Heavy_Hands", "Knock_Out", "Studd", "Punk", "Wild_Thing", "Superhuman", "Disgusting", "Filthy", "Dangerous",
			"Diesiel", "Strong", "Amazing", "Excellent", "Big_Bang", "Ankle_Breaker", "The_Freak", "Riot_Boy", "The_Human_Dumpster", "Killer", "Super_human",
			"The_Amazon", "Beautiful", "El_Diablo", "Short_Fuze", "Black_Hawk", "Neuro_Blade", "Grey_Stalker", "Snow_Job", "GungHo", "Wild_Snake", "Ripcord", "Roadblock",
			"Thunderflash", "Screamer", "JetBlast", "Crankcase", "Quick_Kick", "Heavy_Mauler", "Sledge_Spike", "Shipwreck", "Lifeline", "Slip_Stream", "KnockDown", "Avalanche",
			"TugBoat", "PowerLyfter", "Payload", "Outback", "Billabong", "Renegado", "Hardball", "Wild_Card", "Sharp_Lance", "Mad_Recoil",
			"Matador_de_Noob", "Noob_Supremo", "100_Rox", "20Matar", "Sunset", "Striker", "Outdated", "Gladiator", "Entropy", "Imbecil", "Storm", "Thunder", "Boxeador",
			"Destructor", "Dunka", "Delphonoid", "Terko", "GreyLeaf", "Tyler_Two", "Victan_Mortis", "Rykkanard", "MtGrandy", "FireWire", "Dreadnok", "Mistress",
			"Lockonort", "Blastoyde", "BanzaiBrut", "Failed", "BlowTorch", "BobQuebrador", "L4drao", "Ironside", "Grifonoid", "Iron_Curtain", "King_Cobra", "BombStrike",
			"Enter_Ikari", "Shinobobo", "Nebul", "Anakronico", "BlazeFire", "Neurotox", "MrMalygno", "PumaT55", "Titanya", "DeepBlu", "ShankaZunlu", "Kanedias",
			"Blind_Zero", "Frostbite", "Kreg_Klan", "Gokurno", "Scorpialis", "Tacto", "Turbo_Razor", "Razakan", "Hurano", "LankeTron", "Varnangue", "Kryptonaite", "RadaGastro", "LinhaElendil",
			"Lemmy_Killer", "AbDomineEst", "AlbaSupremo", "NecroSilver", "Aurok", "Devilish", "Pandemix", "Narsal", "Cisplatyno", "Cobaltin", "Tantalumo", "Obaruno", "MagoMajoris", "Kyrio_Maximus", "Slash_Viper",
			"Rhavid_Sling", "Red_Mist", "Mortar_One", "Heavy_Duty", "Flagg_Buster", "Dune_Trap", "Side_Track", "Brawler", "Blue_Shadow", "Misty_Hacker", "Uplink",
			"Trakker", "Urban_Ninja", "Commando", "Steel_Snake", "Limitless", "Dridaferd_Weed", "Harra_Rumble", "Libill_Rumble", "Gardme_Boffin",
			"Dolia_Sack", "Manlin_Burr", "Willdo_Gamwich", "Doclau_Bairn", "Isempin_Long", "Doge_Green", "Tipe_Butcher", "Dicbold_Buck",
			"Semal_Rumble", "Rudod_Sack", "Ramond_Good", "Comesan_Sack", "Holbucca_Burrow", "Marric_Weed", "Onyse_Baggins", "Fasttle_Gamwich",
			"Rysfotuge", "Kehdira", "Netac", "Quanlas", "Kaibar", "Vagah", "Ziamak", "Vuxsur", "Reenmak", "Podira", "Tronlajad", "Zollak", "Kormel", "Hatgen", "Negrab", "Mightlock", "Flameelven", "Stormsilver", "Fullhelm", "Wulfglide", "Ear_glide", "Lockeagle", "Roadgrey", "Sidemetal",
			"Yellowwalk", "Wargwar", "Waterquiver", "Wolfbull", "Bluehalfgreen", "Blackglaze", "Paladinblurjaw", "Roadblack", "Lordbitter",
			"AardWolf", "Akhetenor_Maxi", "Alex_Alkhemist", "Anarko_Sykk", "Annihiluz", "Rann_Orrei", "Armadon_Est", "CoolEdit_Pro", "Zeca_Amiantho", "Pisa_Atomo",
			"Bellasco", "BlackCloak", "GrayJack", "Spartanus_Est", "Sonic_Spider", "Big_Byte", "Cantaurion", "Sikh_Cyborg", "WhiplashExo", "UltraLegionario",
			"Corvus_Negrus", "Corsario_Negro", "Red_Crucible", "Sly_Shader", "CynoSure", "Demogoblin", "Damoníaco", "Dread_Knight", "Jungle_Fever", "Enigmo", "Armha_Dur",
			"Minas_Tirite", "Zebra_Zulu", "Warthog_101", "Klas_Laser", "Mortar_Round", "Terminator_X", "Garrady_Bronze", "Zefiro_Salti", "Kataneiro_FX", "Saurod",
			"Mentor_Mills", "Fearless_Photog", "Slamuray", "Power_Extremis", "Chief_Carnivus", "Mah_Magma", "Silver_Spider", "Marmoyre", "Parah_Graph", "Jew_Jitsu", "Navalhey_Roh",
			"Denty_Sabreh", "Micro_Machinima", "Flak_Cannon", "Evan_Gell", "Helli_Cane", "Argentum_Tigris", "Kween_Taramis", "Grao_Vizir", "Podburyn", "Bombatta"
		};

		/// <summary>
		/// Short pieces that GenerateNameRandom combines in pairs. The longest entries have six
		/// characters, so a pair is at most 12 characters. A few entries are already lowercase or
		/// contain a digit, and the result is lowercased anyway.
		/// </summary>
		string[] nameLetter2 =
		{
			"Kate", "Ruth", "Rose", "Beth", "Jean", "Ann", "Eve", "Blaire", "Paige", "Gail", "Gwen", "Kim",
			"Liv", "Grace", "Sue", "Dee", "Elle", "Dawn", "Claire", "Faye", "Jane", "Madge", "Pearl", "Tess",
			"Sloan", "Lou", "Skye", "Bray", "Gem", "Gia", "Drew", "Jade", "Rain", "Luna", "Quinn", "Star",
			"Val", "Zoe", "Aja", "Minka", "Tia", "Uma", "Cale", "Beau", "Blake", "Brock", "Cade", "Chad",
			"Chase", "Clark", "Cole", "Drake", "Grant", "Heath", "Jack", "Jake", "Kent", "Kurt", "Luke", "Max",
			"Neil", "Rhett", "Ross", "Todd", "Trent", "Troy", "Vince", "Zane", "Chet", "Dane", "Gage", "Finn",
			"Grey", "Guy", "Jayce", "Jude", "Kai", "Saul", "Slade", "Van", "Vaughn", "Tate", "Hud", "Jax",
			"Pax", "Dax", "The", "power", "giant", "hue", "hu3", "bra"
		};

		/// <summary>
		/// Returns a name from one of the two generators, possibly followed by a number. Example:
		/// GenerateNameRandom gives "katejax" (7 characters). Since 7 is not above 10, a 20 percent
		/// draw may add "42", or in one case in ten of those "_42", giving "katejax_42".
		/// </summary>
		public string GenerateName()
		{
			string name = "";

			// Next(0, 100) yields 0 to 99, so the values 0 to 69 (70 of 100) choose the long list
			// and the remaining 30 choose the two-part form.
			if (new Random().Next(0, 100) < 70)
			{
				name = GenerateNameLiteral();
			}
			else
			{
				name = GenerateNameRandom();
			}

			// On runtimes that seed new Random() from the system clock, instances created within
			// the same tick give the same sequence. This pause and the others below spread the
			// creations apart so that consecutive draws can differ.
			Thread.Sleep(1);
			// Only names of 10 characters or fewer get a suffix, which keeps suffixed names at 13
			// characters or fewer. A 13-character name such as "skull_crusher" is returned
			// unchanged.
			if (!(name.Length > 10))
			{
				// 20 percent of eligible names get a suffix, and 10 percent of those also get an
				// underscore. Overall, 2 percent end in "_NN" and 18 percent in a bare "NN".
				if (new Random().Next(0, 100) < 20)
				{
					if (new Random().Next(0, 100) < 10)
					{
						// The underscore is added only when a number follows it, so a name never
						// ends in a bare underscore.
						name += "_";
					}

					// The upper bound is exclusive, so the number runs from 10 to 89 and always
					// has two digits.
					name += new Random().Next(10, 90).ToString();
				}
			}
			return name;
		}

		/// <summary>
		/// Picks one entry from nameLetter and lowercases it, redrawing until the entry is no
		/// longer than 15 characters.
		/// </summary>
		public string GenerateNameLiteral()
		{
			// Next(0, Length) spans every index from 0 to Length minus 1, so each position is
			// equally likely on each draw.
			string buildName = nameLetter[(new Random()).Next(0, nameLetter.Length)].ToLower();
			// Entries over 15 characters, such as "bazooka_har-de-har" at 18, are replaced by a
			// fresh draw. The loop can end because shorter entries exist, and each retry costs a 5
			// ms pause.
			while (buildName.Length > 15)
			{
				Thread.Sleep(5);
				// Same draw as above; the length condition is tested again after every redraw.
				buildName = nameLetter[(new Random()).Next(0, nameLetter.Length)].ToLower();
			}

			return buildName;
		}

		/// <summary>
		/// Joins two entries from nameLetter2 and lowercases the whole result; for example, "Kate"
		/// and "Jax" give "katejax".
		/// </summary>
		public string GenerateNameRandom()
		{
			string buildName = "";

			// Next(2, 3) excludes its upper bound and so returns 2 every time; the loop therefore
			// always joins exactly two entries.
			int i = new Random().Next(2, 3);
			for (int j = 0; j < i; j++)
			{
				// Each pass draws from the whole list with a new Random instance, independently of
				// the previous pass.
				string nameSelected = nameLetter2[(new Random()).Next(0, nameLetter2.Length)];
				// On the first pass buildName is empty, and no entry matches it. On the second
				// pass buildName holds just the first entry, so this case-insensitive test catches
				// drawing the same entry twice. One redraw follows, and its result is not tested
				// again.
				if (nameSelected.ToUpper().Equals(buildName.ToUpper()))
				{
					Thread.Sleep(5);
					nameSelected = nameLetter2[(new Random()).Next(0, nameLetter2.Length)];
				}

				buildName += nameSelected;
				Thread.Sleep(1);
			}

			// Lowercasing here means the returned name never keeps the capitals of the list
			// entries.
			return buildName.ToLower();
		}
	}
}

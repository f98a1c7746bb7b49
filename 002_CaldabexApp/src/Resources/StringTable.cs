/*
 * Returns strings by fixed integer key, producing each one only when needed: every static
 * GetStringN accessor reads the class's Cache at slot N and, only when that slot is null, calls
 * Decode with N and two numbers. Across the accessors in this file those number pairs form one
 * unbroken chain: each call's second argument equals the previous call's second plus third
 * argument, so the ranges run from 8403 up to 25587 with no gaps or overlaps. The accessors never
 * write to Cache and never call one another. Whether a decoded value is later found in Cache
 * depends on Decode.
 */
namespace Resources;

internal partial class StringTable
{
    /// <summary>
    /// Trace for GetString375: if Cache[375] holds a non-null string, that string is returned and
    /// Decode is skipped, because ?? evaluates its right side only when the left side is null.
    /// Otherwise Decode(375, 8403, 10) runs and its result is returned. 8403 + 10 = 8413, which is
    /// exactly the second argument of GetString376, so the chain starts here.
    /// </summary>
    public static string GetString375() => Cache[375] ?? Decode(375, 8403, 10);
    /// <summary>
    /// The number N appears three times in each accessor: in the method name, as the Cache index
    /// and as Decode's first argument. All three match on every line in this file. If one of them
    /// were changed on its own, the accessor would check one cache slot but pass a different key to
    /// Decode.
    /// </summary>
    public static string GetString376() => Cache[376] ?? Decode(376, 8413, 25);
    /// <summary>
    /// 8438 + 49 = 8487, the second argument of GetString378. To keep the chain contiguous,
    /// changing any third argument means shifting the second argument of every later accessor by
    /// the same difference. Otherwise neighbouring ranges would overlap or leave a hole.
    /// </summary>
    public static string GetString377() => Cache[377] ?? Decode(377, 8438, 49);
    /// <summary>
    /// The accessors are static and expression-bodied, so callers use StringTable.GetString378()
    /// without an instance. Because the class is internal, only code in the same assembly can reach
    /// them.
    /// </summary>
    public static string GetString378() => Cache[378] ?? Decode(378, 8487, 19);
    /// <summary>
    /// Cache is read on every call before Decode is considered. Any non-null value present at slot
    /// 379, including an empty string, is returned as is, and Decode never sees key 379 on that
    /// call.
    /// </summary>
    public static string GetString379() => Cache[379] ?? Decode(379, 8506, 25);
    public static string GetString380() => Cache[380] ?? Decode(380, 8531, 45);
    public static string GetString381() => Cache[381] ?? Decode(381, 8576, 25);
    /// <summary>
    /// GetString382 covers 8601 to 8614, a span of 13, and GetString383 begins at 8614. A short
    /// range and a long one take the same path: one Cache read, then at most one Decode call.
    /// </summary>
    public static string GetString382() => Cache[382] ?? Decode(382, 8601, 13);
    /// <summary>
    /// The Decode result is returned unchanged. If it is null, the caller receives null, and
    /// because this accessor does not store anything, a later call finds Cache[383] as it is then
    /// and may call Decode again.
    /// </summary>
    public static string GetString383() => Cache[383] ?? Decode(383, 8614, 28);
    public static string GetString384() => Cache[384] ?? Decode(384, 8642, 31);
    public static string GetString385() => Cache[385] ?? Decode(385, 8673, 28);
    public static string GetString386() => Cache[386] ?? Decode(386, 8701, 15);
    public static string GetString387() => Cache[387] ?? Decode(387, 8716, 45);
    /// <summary>
    /// From GetString388 to GetString396, the even-numbered accessors all pass 3 as the third
    /// argument, while the odd ones between them pass 51, 81, 57 and 48. For example, 8761 + 3 =
    /// 8764 starts GetString389, and 8764 + 51 = 8815 starts GetString390.
    /// </summary>
    public static string GetString388() => Cache[388] ?? Decode(388, 8761, 3);
    public static string GetString389() => Cache[389] ?? Decode(389, 8764, 51);
    public static string GetString390() => Cache[390] ?? Decode(390, 8815, 3);
    public static string GetString391() => Cache[391] ?? Decode(391, 8818, 81);
    public static string GetString392() => Cache[392] ?? Decode(392, 8899, 3);
    public static string GetString393() => Cache[393] ?? Decode(393, 8902, 57);
    public static string GetString394() => Cache[394] ?? Decode(394, 8959, 3);
    public static string GetString395() => Cache[395] ?? Decode(395, 8962, 48);
    public static string GetString396() => Cache[396] ?? Decode(396, 9010, 3);
    public static string GetString397() => Cache[397] ?? Decode(397, 9013, 36);
    /// <summary>
    /// GetString398 and GetString399 are adjacent short ranges: 9049 + 4 = 9053, then 9053 + 6 =
    /// 9059, where GetString400 begins.
    /// </summary>
    public static string GetString398() => Cache[398] ?? Decode(398, 9049, 4);
    public static string GetString399() => Cache[399] ?? Decode(399, 9053, 6);
    /// <summary>
    /// GetString400 passes 87, the largest third argument up to this point, so its range ends at
    /// 9059 + 87 = 9146, the start of GetString401.
    /// </summary>
    public static string GetString400() => Cache[400] ?? Decode(400, 9059, 87);
    public static string GetString401() => Cache[401] ?? Decode(401, 9146, 4);
    public static string GetString402() => Cache[402] ?? Decode(402, 9150, 28);
    public static string GetString403() => Cache[403] ?? Decode(403, 9178, 7);
    public static string GetString404() => Cache[404] ?? Decode(404, 9185, 4);
    public static string GetString405() => Cache[405] ?? Decode(405, 9189, 4);
    public static string GetString406() => Cache[406] ?? Decode(406, 9193, 5);
    public static string GetString407() => Cache[407] ?? Decode(407, 9198, 28);
    public static string GetString408() => Cache[408] ?? Decode(408, 9226, 13);
    /// <summary>
    /// GetString409 and GetString410 both pass 40 but start at 9239 and 9279. Equal third arguments
    /// still give separate, adjacent ranges, since 9239 + 40 = 9279.
    /// </summary>
    public static string GetString409() => Cache[409] ?? Decode(409, 9239, 40);
    public static string GetString410() => Cache[410] ?? Decode(410, 9279, 40);
    public static string GetString411() => Cache[411] ?? Decode(411, 9319, 25);
    public static string GetString412() => Cache[412] ?? Decode(412, 9344, 43);
    public static string GetString413() => Cache[413] ?? Decode(413, 9387, 10);
    public static string GetString414() => Cache[414] ?? Decode(414, 9397, 27);
    public static string GetString415() => Cache[415] ?? Decode(415, 9424, 15);
    /// <summary>
    /// GetString416 passes 114, covering 9439 up to 9553, where GetString417 starts. GetString418
    /// then passes 117, covering 9577 to 9694.
    /// </summary>
    public static string GetString416() => Cache[416] ?? Decode(416, 9439, 114);
    public static string GetString417() => Cache[417] ?? Decode(417, 9553, 24);
    public static string GetString418() => Cache[418] ?? Decode(418, 9577, 117);
    public static string GetString419() => Cache[419] ?? Decode(419, 9694, 37);
    public static string GetString420() => Cache[420] ?? Decode(420, 9731, 19);
    /// <summary>
    /// GetString421 and GetString422 both pass 8, so the starts step 9750, 9758, 9766 before
    /// GetString423 takes 9 more.
    /// </summary>
    public static string GetString421() => Cache[421] ?? Decode(421, 9750, 8);
    public static string GetString422() => Cache[422] ?? Decode(422, 9758, 8);
    public static string GetString423() => Cache[423] ?? Decode(423, 9766, 9);
    public static string GetString424() => Cache[424] ?? Decode(424, 9775, 74);
    public static string GetString425() => Cache[425] ?? Decode(425, 9849, 45);
    public static string GetString426() => Cache[426] ?? Decode(426, 9894, 51);
    public static string GetString427() => Cache[427] ?? Decode(427, 9945, 3);
    public static string GetString428() => Cache[428] ?? Decode(428, 9948, 78);
    public static string GetString429() => Cache[429] ?? Decode(429, 10026, 103);
    public static string GetString430() => Cache[430] ?? Decode(430, 10129, 23);
    public static string GetString431() => Cache[431] ?? Decode(431, 10152, 39);
    public static string GetString432() => Cache[432] ?? Decode(432, 10191, 84);
    public static string GetString433() => Cache[433] ?? Decode(433, 10275, 61);
    public static string GetString434() => Cache[434] ?? Decode(434, 10336, 34);
    public static string GetString435() => Cache[435] ?? Decode(435, 10370, 27);
    public static string GetString436() => Cache[436] ?? Decode(436, 10397, 73);
    public static string GetString437() => Cache[437] ?? Decode(437, 10470, 26);
    public static string GetString438() => Cache[438] ?? Decode(438, 10496, 24);
    public static string GetString439() => Cache[439] ?? Decode(439, 10520, 74);
    /// <summary>
    /// From GetString440 through GetString451, the third arguments are mostly large (161, 143, 114,
    /// 202 and so on). These twelve accessors together cover 10594 up to 12536, a total of 1942.
    /// </summary>
    public static string GetString440() => Cache[440] ?? Decode(440, 10594, 161);
    public static string GetString441() => Cache[441] ?? Decode(441, 10755, 143);
    public static string GetString442() => Cache[442] ?? Decode(442, 10898, 114);
    public static string GetString443() => Cache[443] ?? Decode(443, 11012, 202);
    public static string GetString444() => Cache[444] ?? Decode(444, 11214, 36);
    public static string GetString445() => Cache[445] ?? Decode(445, 11250, 183);
    public static string GetString446() => Cache[446] ?? Decode(446, 11433, 105);
    public static string GetString447() => Cache[447] ?? Decode(447, 11538, 201);
    public static string GetString448() => Cache[448] ?? Decode(448, 11739, 63);
    public static string GetString449() => Cache[449] ?? Decode(449, 11802, 111);
    public static string GetString450() => Cache[450] ?? Decode(450, 11913, 60);
    /// <summary>
    /// GetString451 passes 563, the largest third argument in this file. Its range runs from 11973
    /// to 11973 + 563 = 12536, which is where GetString452 begins.
    /// </summary>
    public static string GetString451() => Cache[451] ?? Decode(451, 11973, 563);
    public static string GetString452() => Cache[452] ?? Decode(452, 12536, 29);
    public static string GetString453() => Cache[453] ?? Decode(453, 12565, 66);
    public static string GetString454() => Cache[454] ?? Decode(454, 12631, 31);
    public static string GetString455() => Cache[455] ?? Decode(455, 12662, 249);
    public static string GetString456() => Cache[456] ?? Decode(456, 12911, 28);
    public static string GetString457() => Cache[457] ?? Decode(457, 12939, 18);
    public static string GetString458() => Cache[458] ?? Decode(458, 12957, 25);
    /// <summary>
    /// GetString459 passes 306, taking the chain from 12982 to 13288, the start of GetString460.
    /// </summary>
    public static string GetString459() => Cache[459] ?? Decode(459, 12982, 306);
    public static string GetString460() => Cache[460] ?? Decode(460, 13288, 52);
    public static string GetString461() => Cache[461] ?? Decode(461, 13340, 41);
    public static string GetString462() => Cache[462] ?? Decode(462, 13381, 244);
    public static string GetString463() => Cache[463] ?? Decode(463, 13625, 15);
    public static string GetString464() => Cache[464] ?? Decode(464, 13640, 26);
    public static string GetString465() => Cache[465] ?? Decode(465, 13666, 54);
    public static string GetString466() => Cache[466] ?? Decode(466, 13720, 30);
    public static string GetString467() => Cache[467] ?? Decode(467, 13750, 292);
    /// <summary>
    /// GetString468 passes 418, the second largest third argument here, so it spans 14042 to 14460,
    /// where GetString469 starts.
    /// </summary>
    public static string GetString468() => Cache[468] ?? Decode(468, 14042, 418);
    public static string GetString469() => Cache[469] ?? Decode(469, 14460, 150);
    public static string GetString470() => Cache[470] ?? Decode(470, 14610, 163);
    public static string GetString471() => Cache[471] ?? Decode(471, 14773, 286);
    public static string GetString472() => Cache[472] ?? Decode(472, 15059, 21);
    public static string GetString473() => Cache[473] ?? Decode(473, 15080, 113);
    public static string GetString474() => Cache[474] ?? Decode(474, 15193, 21);
    public static string GetString475() => Cache[475] ?? Decode(475, 15214, 323);
    public static string GetString476() => Cache[476] ?? Decode(476, 15537, 120);
    public static string GetString477() => Cache[477] ?? Decode(477, 15657, 36);
    public static string GetString478() => Cache[478] ?? Decode(478, 15693, 6);
    public static string GetString479() => Cache[479] ?? Decode(479, 15699, 24);
    public static string GetString480() => Cache[480] ?? Decode(480, 15723, 59);
    public static string GetString481() => Cache[481] ?? Decode(481, 15782, 31);
    public static string GetString482() => Cache[482] ?? Decode(482, 15813, 38);
    public static string GetString483() => Cache[483] ?? Decode(483, 15851, 21);
    public static string GetString484() => Cache[484] ?? Decode(484, 15872, 32);
    public static string GetString485() => Cache[485] ?? Decode(485, 15904, 28);
    /// <summary>
    /// GetString486 passes 2, so GetString487 begins just two further on, at 15934.
    /// </summary>
    public static string GetString486() => Cache[486] ?? Decode(486, 15932, 2);
    public static string GetString487() => Cache[487] ?? Decode(487, 15934, 43);
    public static string GetString488() => Cache[488] ?? Decode(488, 15977, 8);
    public static string GetString489() => Cache[489] ?? Decode(489, 15985, 8);
    public static string GetString490() => Cache[490] ?? Decode(490, 15993, 19);
    public static string GetString491() => Cache[491] ?? Decode(491, 16012, 9);
    public static string GetString492() => Cache[492] ?? Decode(492, 16021, 9);
    /// <summary>
    /// GetString493 passes 1, the smallest third argument here, a value shared with GetString516
    /// and GetString659. 16030 + 1 = 16031 starts GetString494. No third argument in this file is
    /// zero, so the second arguments strictly increase and no two accessors share a start.
    /// </summary>
    public static string GetString493() => Cache[493] ?? Decode(493, 16030, 1);
    public static string GetString494() => Cache[494] ?? Decode(494, 16031, 12);
    public static string GetString495() => Cache[495] ?? Decode(495, 16043, 14);
    public static string GetString496() => Cache[496] ?? Decode(496, 16057, 9);
    public static string GetString497() => Cache[497] ?? Decode(497, 16066, 14);
    public static string GetString498() => Cache[498] ?? Decode(498, 16080, 20);
    public static string GetString499() => Cache[499] ?? Decode(499, 16100, 6);
    public static string GetString500() => Cache[500] ?? Decode(500, 16106, 11);
    public static string GetString501() => Cache[501] ?? Decode(501, 16117, 25);
    public static string GetString502() => Cache[502] ?? Decode(502, 16142, 20);
    public static string GetString503() => Cache[503] ?? Decode(503, 16162, 6);
    public static string GetString504() => Cache[504] ?? Decode(504, 16168, 27);
    public static string GetString505() => Cache[505] ?? Decode(505, 16195, 3);
    public static string GetString506() => Cache[506] ?? Decode(506, 16198, 7);
    public static string GetString507() => Cache[507] ?? Decode(507, 16205, 33);
    public static string GetString508() => Cache[508] ?? Decode(508, 16238, 19);
    public static string GetString509() => Cache[509] ?? Decode(509, 16257, 7);
    public static string GetString510() => Cache[510] ?? Decode(510, 16264, 46);
    public static string GetString511() => Cache[511] ?? Decode(511, 16310, 9);
    public static string GetString512() => Cache[512] ?? Decode(512, 16319, 10);
    public static string GetString513() => Cache[513] ?? Decode(513, 16329, 10);
    public static string GetString514() => Cache[514] ?? Decode(514, 16339, 6);
    public static string GetString515() => Cache[515] ?? Decode(515, 16345, 11);
    /// <summary>
    /// GetString516 passes 1 at 16356, so GetString517 starts at 16357.
    /// </summary>
    public static string GetString516() => Cache[516] ?? Decode(516, 16356, 1);
    /// <summary>
    /// From GetString517 through GetString543, every third argument lies between 3 and 15. These 27
    /// accessors together cover only 16357 to 16604, a total of 247.
    /// </summary>
    public static string GetString517() => Cache[517] ?? Decode(517, 16357, 13);
    public static string GetString518() => Cache[518] ?? Decode(518, 16370, 12);
    public static string GetString519() => Cache[519] ?? Decode(519, 16382, 11);
    public static string GetString520() => Cache[520] ?? Decode(520, 16393, 9);
    public static string GetString521() => Cache[521] ?? Decode(521, 16402, 8);
    public static string GetString522() => Cache[522] ?? Decode(522, 16410, 8);
    public static string GetString523() => Cache[523] ?? Decode(523, 16418, 8);
    public static string GetString524() => Cache[524] ?? Decode(524, 16426, 12);
    public static string GetString525() => Cache[525] ?? Decode(525, 16438, 8);
    public static string GetString526() => Cache[526] ?? Decode(526, 16446, 12);
    public static string GetString527() => Cache[527] ?? Decode(527, 16458, 13);
    public static string GetString528() => Cache[528] ?? Decode(528, 16471, 10);
    public static string GetString529() => Cache[529] ?? Decode(529, 16481, 10);
    public static string GetString530() => Cache[530] ?? Decode(530, 16491, 9);
    public static string GetString531() => Cache[531] ?? Decode(531, 16500, 12);
    public static string GetString532() => Cache[532] ?? Decode(532, 16512, 8);
    public static string GetString533() => Cache[533] ?? Decode(533, 16520, 15);
    public static string GetString534() => Cache[534] ?? Decode(534, 16535, 10);
    public static string GetString535() => Cache[535] ?? Decode(535, 16545, 11);
    public static string GetString536() => Cache[536] ?? Decode(536, 16556, 14);
    public static string GetString537() => Cache[537] ?? Decode(537, 16570, 7);
    public static string GetString538() => Cache[538] ?? Decode(538, 16577, 7);
    public static string GetString539() => Cache[539] ?? Decode(539, 16584, 7);
    public static string GetString540() => Cache[540] ?? Decode(540, 16591, 3);
    public static string GetString541() => Cache[541] ?? Decode(541, 16594, 3);
    public static string GetString542() => Cache[542] ?? Decode(542, 16597, 4);
    public static string GetString543() => Cache[543] ?? Decode(543, 16601, 3);
    public static string GetString544() => Cache[544] ?? Decode(544, 16604, 42);
    public static string GetString545() => Cache[545] ?? Decode(545, 16646, 9);
    /// <summary>
    /// GetString546 passes 152 and covers 16655 to 16807, which is where GetString547 starts.
    /// </summary>
    public static string GetString546() => Cache[546] ?? Decode(546, 16655, 152);
    public static string GetString547() => Cache[547] ?? Decode(547, 16807, 7);
    public static string GetString548() => Cache[548] ?? Decode(548, 16814, 7);
    public static string GetString549() => Cache[549] ?? Decode(549, 16821, 25);
    public static string GetString550() => Cache[550] ?? Decode(550, 16846, 5);
    public static string GetString551() => Cache[551] ?? Decode(551, 16851, 5);
    public static string GetString552() => Cache[552] ?? Decode(552, 16856, 20);
    public static string GetString553() => Cache[553] ?? Decode(553, 16876, 14);
    public static string GetString554() => Cache[554] ?? Decode(554, 16890, 49);
    public static string GetString555() => Cache[555] ?? Decode(555, 16939, 40);
    public static string GetString556() => Cache[556] ?? Decode(556, 16979, 6);
    public static string GetString557() => Cache[557] ?? Decode(557, 16985, 5);
    public static string GetString558() => Cache[558] ?? Decode(558, 16990, 6);
    /// <summary>
    /// GetString559 passes 2, stepping from 16996 to 16998. GetString563 further down does the
    /// same, from 17030 to 17032.
    /// </summary>
    public static string GetString559() => Cache[559] ?? Decode(559, 16996, 2);
    public static string GetString560() => Cache[560] ?? Decode(560, 16998, 10);
    public static string GetString561() => Cache[561] ?? Decode(561, 17008, 8);
    public static string GetString562() => Cache[562] ?? Decode(562, 17016, 14);
    public static string GetString563() => Cache[563] ?? Decode(563, 17030, 2);
    public static string GetString564() => Cache[564] ?? Decode(564, 17032, 6);
    public static string GetString565() => Cache[565] ?? Decode(565, 17038, 10);
    public static string GetString566() => Cache[566] ?? Decode(566, 17048, 3);
    public static string GetString567() => Cache[567] ?? Decode(567, 17051, 18);
    public static string GetString568() => Cache[568] ?? Decode(568, 17069, 34);
    public static string GetString569() => Cache[569] ?? Decode(569, 17103, 36);
    public static string GetString570() => Cache[570] ?? Decode(570, 17139, 33);
    public static string GetString571() => Cache[571] ?? Decode(571, 17172, 87);
    /// <summary>
    /// GetString572 passes 134, spanning 17259 to 17393, and GetString573 follows with 122 up to
    /// 17515.
    /// </summary>
    public static string GetString572() => Cache[572] ?? Decode(572, 17259, 134);
    public static string GetString573() => Cache[573] ?? Decode(573, 17393, 122);
    public static string GetString574() => Cache[574] ?? Decode(574, 17515, 14);
    public static string GetString575() => Cache[575] ?? Decode(575, 17529, 14);
    public static string GetString576() => Cache[576] ?? Decode(576, 17543, 82);
    public static string GetString577() => Cache[577] ?? Decode(577, 17625, 97);
    public static string GetString578() => Cache[578] ?? Decode(578, 17722, 33);
    public static string GetString579() => Cache[579] ?? Decode(579, 17755, 72);
    public static string GetString580() => Cache[580] ?? Decode(580, 17827, 6);
    public static string GetString581() => Cache[581] ?? Decode(581, 17833, 60);
    public static string GetString582() => Cache[582] ?? Decode(582, 17893, 15);
    public static string GetString583() => Cache[583] ?? Decode(583, 17908, 15);
    public static string GetString584() => Cache[584] ?? Decode(584, 17923, 18);
    public static string GetString585() => Cache[585] ?? Decode(585, 17941, 54);
    public static string GetString586() => Cache[586] ?? Decode(586, 17995, 55);
    public static string GetString587() => Cache[587] ?? Decode(587, 18050, 3);
    public static string GetString588() => Cache[588] ?? Decode(588, 18053, 90);
    public static string GetString589() => Cache[589] ?? Decode(589, 18143, 10);
    public static string GetString590() => Cache[590] ?? Decode(590, 18153, 30);
    public static string GetString591() => Cache[591] ?? Decode(591, 18183, 80);
    public static string GetString592() => Cache[592] ?? Decode(592, 18263, 13);
    public static string GetString593() => Cache[593] ?? Decode(593, 18276, 9);
    public static string GetString594() => Cache[594] ?? Decode(594, 18285, 18);
    /// <summary>
    /// GetString595 and GetString596 both pass 2, so the starts go 18303, 18305, 18307.
    /// GetString597 then adds 3 to reach 18310.
    /// </summary>
    public static string GetString595() => Cache[595] ?? Decode(595, 18303, 2);
    public static string GetString596() => Cache[596] ?? Decode(596, 18305, 2);
    public static string GetString597() => Cache[597] ?? Decode(597, 18307, 3);
    public static string GetString598() => Cache[598] ?? Decode(598, 18310, 30);
    public static string GetString599() => Cache[599] ?? Decode(599, 18340, 6);
    public static string GetString600() => Cache[600] ?? Decode(600, 18346, 15);
    public static string GetString601() => Cache[601] ?? Decode(601, 18361, 33);
    public static string GetString602() => Cache[602] ?? Decode(602, 18394, 97);
    public static string GetString603() => Cache[603] ?? Decode(603, 18491, 8);
    public static string GetString604() => Cache[604] ?? Decode(604, 18499, 3);
    public static string GetString605() => Cache[605] ?? Decode(605, 18502, 61);
    public static string GetString606() => Cache[606] ?? Decode(606, 18563, 24);
    public static string GetString607() => Cache[607] ?? Decode(607, 18587, 23);
    public static string GetString608() => Cache[608] ?? Decode(608, 18610, 24);
    public static string GetString609() => Cache[609] ?? Decode(609, 18634, 24);
    public static string GetString610() => Cache[610] ?? Decode(610, 18658, 7);
    public static string GetString611() => Cache[611] ?? Decode(611, 18665, 9);
    public static string GetString612() => Cache[612] ?? Decode(612, 18674, 54);
    public static string GetString613() => Cache[613] ?? Decode(613, 18728, 99);
    public static string GetString614() => Cache[614] ?? Decode(614, 18827, 13);
    public static string GetString615() => Cache[615] ?? Decode(615, 18840, 31);
    public static string GetString616() => Cache[616] ?? Decode(616, 18871, 66);
    public static string GetString617() => Cache[617] ?? Decode(617, 18937, 7);
    public static string GetString618() => Cache[618] ?? Decode(618, 18944, 19);
    public static string GetString619() => Cache[619] ?? Decode(619, 18963, 27);
    public static string GetString620() => Cache[620] ?? Decode(620, 18990, 35);
    public static string GetString621() => Cache[621] ?? Decode(621, 19025, 11);
    public static string GetString622() => Cache[622] ?? Decode(622, 19036, 27);
    public static string GetString623() => Cache[623] ?? Decode(623, 19063, 21);
    public static string GetString624() => Cache[624] ?? Decode(624, 19084, 21);
    public static string GetString625() => Cache[625] ?? Decode(625, 19105, 15);
    public static string GetString626() => Cache[626] ?? Decode(626, 19120, 21);
    public static string GetString627() => Cache[627] ?? Decode(627, 19141, 24);
    /// <summary>
    /// GetString628 passes 141, taking the chain from 19165 to 19306, the start of GetString629.
    /// </summary>
    public static string GetString628() => Cache[628] ?? Decode(628, 19165, 141);
    public static string GetString629() => Cache[629] ?? Decode(629, 19306, 57);
    public static string GetString630() => Cache[630] ?? Decode(630, 19363, 21);
    public static string GetString631() => Cache[631] ?? Decode(631, 19384, 8);
    /// <summary>
    /// GetString632 passes 228 and spans 19392 to 19620. The next two accessors add 87 and 109,
    /// reaching 19816.
    /// </summary>
    public static string GetString632() => Cache[632] ?? Decode(632, 19392, 228);
    public static string GetString633() => Cache[633] ?? Decode(633, 19620, 87);
    public static string GetString634() => Cache[634] ?? Decode(634, 19707, 109);
    public static string GetString635() => Cache[635] ?? Decode(635, 19816, 21);
    public static string GetString636() => Cache[636] ?? Decode(636, 19837, 15);
    public static string GetString637() => Cache[637] ?? Decode(637, 19852, 52);
    public static string GetString638() => Cache[638] ?? Decode(638, 19904, 28);
    public static string GetString639() => Cache[639] ?? Decode(639, 19932, 26);
    public static string GetString640() => Cache[640] ?? Decode(640, 19958, 201);
    public static string GetString641() => Cache[641] ?? Decode(641, 20159, 6);
    public static string GetString642() => Cache[642] ?? Decode(642, 20165, 27);
    public static string GetString643() => Cache[643] ?? Decode(643, 20192, 20);
    public static string GetString644() => Cache[644] ?? Decode(644, 20212, 49);
    public static string GetString645() => Cache[645] ?? Decode(645, 20261, 85);
    public static string GetString646() => Cache[646] ?? Decode(646, 20346, 14);
    public static string GetString647() => Cache[647] ?? Decode(647, 20360, 8);
    public static string GetString648() => Cache[648] ?? Decode(648, 20368, 3);
    public static string GetString649() => Cache[649] ?? Decode(649, 20371, 18);
    public static string GetString650() => Cache[650] ?? Decode(650, 20389, 142);
    public static string GetString651() => Cache[651] ?? Decode(651, 20531, 24);
    public static string GetString652() => Cache[652] ?? Decode(652, 20555, 24);
    public static string GetString653() => Cache[653] ?? Decode(653, 20579, 56);
    /// <summary>
    /// GetString654 passes 305, covering 20635 to 20940, where GetString655 begins.
    /// </summary>
    public static string GetString654() => Cache[654] ?? Decode(654, 20635, 305);
    public static string GetString655() => Cache[655] ?? Decode(655, 20940, 42);
    public static string GetString656() => Cache[656] ?? Decode(656, 20982, 46);
    public static string GetString657() => Cache[657] ?? Decode(657, 21028, 21);
    /// <summary>
    /// GetString658 passes 2 and GetString659 passes 1, so the starts step 21049, 21051, 21052 in
    /// quick succession.
    /// </summary>
    public static string GetString658() => Cache[658] ?? Decode(658, 21049, 2);
    public static string GetString659() => Cache[659] ?? Decode(659, 21051, 1);
    public static string GetString660() => Cache[660] ?? Decode(660, 21052, 65);
    public static string GetString661() => Cache[661] ?? Decode(661, 21117, 83);
    public static string GetString662() => Cache[662] ?? Decode(662, 21200, 15);
    public static string GetString663() => Cache[663] ?? Decode(663, 21215, 66);
    public static string GetString664() => Cache[664] ?? Decode(664, 21281, 34);
    public static string GetString665() => Cache[665] ?? Decode(665, 21315, 5);
    public static string GetString666() => Cache[666] ?? Decode(666, 21320, 24);
    public static string GetString667() => Cache[667] ?? Decode(667, 21344, 89);
    public static string GetString668() => Cache[668] ?? Decode(668, 21433, 24);
    public static string GetString669() => Cache[669] ?? Decode(669, 21457, 18);
    public static string GetString670() => Cache[670] ?? Decode(670, 21475, 45);
    public static string GetString671() => Cache[671] ?? Decode(671, 21520, 27);
    public static string GetString672() => Cache[672] ?? Decode(672, 21547, 12);
    public static string GetString673() => Cache[673] ?? Decode(673, 21559, 30);
    public static string GetString674() => Cache[674] ?? Decode(674, 21589, 9);
    public static string GetString675() => Cache[675] ?? Decode(675, 21598, 15);
    public static string GetString676() => Cache[676] ?? Decode(676, 21613, 95);
    public static string GetString677() => Cache[677] ?? Decode(677, 21708, 43);
    public static string GetString678() => Cache[678] ?? Decode(678, 21751, 22);
    public static string GetString679() => Cache[679] ?? Decode(679, 21773, 18);
    public static string GetString680() => Cache[680] ?? Decode(680, 21791, 174);
    public static string GetString681() => Cache[681] ?? Decode(681, 21965, 34);
    public static string GetString682() => Cache[682] ?? Decode(682, 21999, 10);
    public static string GetString683() => Cache[683] ?? Decode(683, 22009, 28);
    /// <summary>
    /// GetString684 passes 256, spanning 22037 to 22293, the start of GetString685.
    /// </summary>
    public static string GetString684() => Cache[684] ?? Decode(684, 22037, 256);
    public static string GetString685() => Cache[685] ?? Decode(685, 22293, 12);
    public static string GetString686() => Cache[686] ?? Decode(686, 22305, 30);
    public static string GetString687() => Cache[687] ?? Decode(687, 22335, 64);
    /// <summary>
    /// GetString688 passes 322, the largest third argument in the later half of this file, covering
    /// 22399 to 22721.
    /// </summary>
    public static string GetString688() => Cache[688] ?? Decode(688, 22399, 322);
    public static string GetString689() => Cache[689] ?? Decode(689, 22721, 18);
    public static string GetString690() => Cache[690] ?? Decode(690, 22739, 67);
    public static string GetString691() => Cache[691] ?? Decode(691, 22806, 51);
    public static string GetString692() => Cache[692] ?? Decode(692, 22857, 4);
    public static string GetString693() => Cache[693] ?? Decode(693, 22861, 165);
    public static string GetString694() => Cache[694] ?? Decode(694, 23026, 93);
    public static string GetString695() => Cache[695] ?? Decode(695, 23119, 27);
    /// <summary>
    /// GetString696 passes 193 and spans 23146 to 23339. GetString697 then takes only 3, up to
    /// 23342.
    /// </summary>
    public static string GetString696() => Cache[696] ?? Decode(696, 23146, 193);
    public static string GetString697() => Cache[697] ?? Decode(697, 23339, 3);
    public static string GetString698() => Cache[698] ?? Decode(698, 23342, 24);
    public static string GetString699() => Cache[699] ?? Decode(699, 23366, 56);
    public static string GetString700() => Cache[700] ?? Decode(700, 23422, 28);
    public static string GetString701() => Cache[701] ?? Decode(701, 23450, 94);
    public static string GetString702() => Cache[702] ?? Decode(702, 23544, 127);
    public static string GetString703() => Cache[703] ?? Decode(703, 23671, 89);
    public static string GetString704() => Cache[704] ?? Decode(704, 23760, 16);
    public static string GetString705() => Cache[705] ?? Decode(705, 23776, 3);
    public static string GetString706() => Cache[706] ?? Decode(706, 23779, 87);
    public static string GetString707() => Cache[707] ?? Decode(707, 23866, 44);
    public static string GetString708() => Cache[708] ?? Decode(708, 23910, 128);
    public static string GetString709() => Cache[709] ?? Decode(709, 24038, 76);
    public static string GetString710() => Cache[710] ?? Decode(710, 24114, 6);
    public static string GetString711() => Cache[711] ?? Decode(711, 24120, 35);
    public static string GetString712() => Cache[712] ?? Decode(712, 24155, 34);
    public static string GetString713() => Cache[713] ?? Decode(713, 24189, 6);
    public static string GetString714() => Cache[714] ?? Decode(714, 24195, 19);
    public static string GetString715() => Cache[715] ?? Decode(715, 24214, 33);
    public static string GetString716() => Cache[716] ?? Decode(716, 24247, 79);
    public static string GetString717() => Cache[717] ?? Decode(717, 24326, 156);
    /// <summary>
    /// GetString718 passes 208, covering 24482 to 24690, and GetString719 continues with 119 up to
    /// 24809.
    /// </summary>
    public static string GetString718() => Cache[718] ?? Decode(718, 24482, 208);
    public static string GetString719() => Cache[719] ?? Decode(719, 24690, 119);
    /// <summary>
    /// GetString720 passes 2, so GetString721 starts at 24811.
    /// </summary>
    public static string GetString720() => Cache[720] ?? Decode(720, 24809, 2);
    public static string GetString721() => Cache[721] ?? Decode(721, 24811, 19);
    public static string GetString722() => Cache[722] ?? Decode(722, 24830, 38);
    public static string GetString723() => Cache[723] ?? Decode(723, 24868, 41);
    public static string GetString724() => Cache[724] ?? Decode(724, 24909, 22);
    public static string GetString725() => Cache[725] ?? Decode(725, 24931, 25);
    public static string GetString726() => Cache[726] ?? Decode(726, 24956, 39);
    public static string GetString727() => Cache[727] ?? Decode(727, 24995, 29);
    public static string GetString728() => Cache[728] ?? Decode(728, 25024, 54);
    public static string GetString729() => Cache[729] ?? Decode(729, 25078, 116);
    public static string GetString730() => Cache[730] ?? Decode(730, 25194, 18);
    public static string GetString731() => Cache[731] ?? Decode(731, 25212, 43);
    public static string GetString732() => Cache[732] ?? Decode(732, 25255, 14);
    public static string GetString733() => Cache[733] ?? Decode(733, 25269, 3);
    public static string GetString734() => Cache[734] ?? Decode(734, 25272, 105);
    /// <summary>
    /// GetString735 and GetString736 both pass 54, so their starts are 25377 and 25431, and
    /// GetString737 begins at 25485.
    /// </summary>
    public static string GetString735() => Cache[735] ?? Decode(735, 25377, 54);
    public static string GetString736() => Cache[736] ?? Decode(736, 25431, 54);
    /// <summary>
    /// GetString737 closes the chain: 25485 + 102 = 25587. The third arguments from GetString375
    /// through GetString737 sum to 25587 - 8403 = 17184, which gives a quick check that the chain
    /// still has no gaps after an edit. An accessor added after this one would keep the chain
    /// contiguous only by passing 25587 as its second argument.
    /// </summary>
    public static string GetString737() => Cache[737] ?? Decode(737, 25485, 102);
}
